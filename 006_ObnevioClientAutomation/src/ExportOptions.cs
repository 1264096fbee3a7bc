using System;

namespace Obnevio.ClientAutomation
{
    /// <summary>
    /// Contains options for the Export Pages and Export Document commands
    /// </summary>
    /// 
    [Serializable]
    public class ExportOptions
    {
        /// <summary>
        /// Each starting value here is the one the property comments below describe as the default.
        /// </summary>
        public ExportOptions()
        {
            this.ImageFormat = ImageType.Default;
            // Multi-page files are preferred by default; this has no effect on annotation exports.
            this.UseMultiPageFile = true;
            // Empty rather than null, so the path can be checked for length without a null test.
            this.DestinationPath = "";
            // Prompting on existing files is the safest starting choice; Export Document ignores
            // it.
            this.ConflictOption = ExportConflictOption.Prompt;
            // Images are exported unless a caller picks another part, and Export Document uses
            // images anyway unless its edit setting is on.
            this.DocumentPart = ExportType.Images;
        }


        /// <summary>
        /// Specifies whether image files, annotations, both, or audio annotations file should be exported
        /// 
        /// For this value to be applied, EditExportOptionsSetting must be set to true when calling Export Document; if it is set to false,
        /// Export Document will always export images.
        /// 
        /// This parameter defaults to ExportType.Images.
        /// </summary>
        public ExportType DocumentPart { get; set; }


        /// <summary>
        /// Specifies which image format should be used to export images. For this value to be applied, 
        /// EditExportOptionsSetting must be set to true when calling Export Document (for Export Pages, this parameter
        /// is always considered); if it is set to false, it will export native (default) images.
        /// 
        /// This parameter defaults to ImageType.Default.
        /// </summary>
        public ImageType ImageFormat { get; set; }


        /// <summary>
        /// If set to true, the program searches for image file types that support multiple images per file, 
        /// such as TIF, BMP, or DCX and uses this image file format if possible. Its value is ignored for annotations export. 
        /// 
        /// This parameter defaults to true.
        /// </summary>
        public bool UseMultiPageFile { get; set; }


        /// <summary>
        /// Indicates which pages (including entry pages) should be exported if exporting pages. 
        /// If set to null, all pages will be exported. 
        /// 
        /// Always ignored when exporting a document. This parameter defaults to null.
        /// </summary>
        public PageSet PageNumbers { get; set; }


        /// <summary>
        /// The name of an existing directory or 
        /// Fully qualified name of the file where the images should be exported. 
        /// 
        /// If the caller indicates that a single image file per image is desired and more than one image is to be exported, 
        /// the program appends a counter to each file to differentiate each image. This parameter defaults to "".
        /// </summary>
        public string DestinationPath { get; set; }


        /// <summary>
        /// Specifies whether the Export Pages dialog box should be displayed.
        /// If set to false, the end user has an opportunity to approve or reject the settings indicated by the caller. 
        /// The end user can use this dialog box to change the settings. If this parameter is set to true, the dialog box is not displayed.
        /// This parameter defaults to false.
        /// </summary>
        public bool DoNotPrompt { get; set; }


        /// <summary>
        /// Indicates what program behavior should be if image files already exist. 
        /// 
        /// Options include Prompt, Append, Replace, and Skip. 
        /// This parameter is ignored when called from Export Document. 
        /// This parameter defaults to ExportConflictOption.Prompt. 
        /// </summary>
        public ExportConflictOption ConflictOption { get; set; }
    }
}
