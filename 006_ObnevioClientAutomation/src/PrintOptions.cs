using System;

namespace Obnevio.ClientAutomation
{
    /// <summary>
    /// Contains options for the Print Pages and Print Document commands
    /// </summary>
    /// 
    [Serializable]
    public class PrintOptions
    {
        /// <summary>
        /// PageNumbers and DocumentPart are not set here, so they start as null (all pages) and the
        /// enum's zero value.
        /// </summary>
        public PrintOptions()
        {
            // Empty printer name, so the string is never null.
            this.PrinterName = "";
            // Redactions, sticky notes, other annotations and search highlights all default to on;
            // these apply only when annotations are printed.
            this.IncludeRedactions = true;
            // Blacked-out redactions are the default, so hidden content is not printed as a
            // transparent box.
            this.BlackoutRedactions = true;
            this.IncludeStickyNotes = true;
            this.IncludeOtherAnnotations = true;
            this.ApplySearchHighlights = true;
        }

        /// <summary>
        /// The name of a local printer installed on the client machine.
        /// This parameter defaults to "".
        /// </summary>
        public string PrinterName { get; set; }


        /// <summary>
        /// Indicates which pages (including entry pages) should be printed if printing pages. 
        /// If set to null, all pages will be printed. 
        /// 
        /// This parameter defaults to null.
        /// </summary>
        public PageSet PageNumbers { get; set; }


        /// <summary>
        /// Specifies which part of the document (images, annotations, or both) to print. 
        /// For slightly better performance if DoNotPrompt is true, set this parameter to PrintType.ImagesOnly when printing 
        /// images that contain no annotations.
        /// </summary>
        public PrintType DocumentPart { get; set; }


        /// <summary>
        /// Specifies whether the Print Pages dialog box should be displayed.
        /// If set to false, the end user has an opportunity to approve or reject the settings indicated by the caller. 
        /// The end user can use this dialog box to change the settings. If this parameter is set to true, the dialog box is not displayed.
        /// This parameter defaults to false.
        /// </summary>
        public bool DoNotPrompt { get; set; }


        /// <summary>
        /// Specifies whether redactions will be printed if the images have a redaction layer. 
        /// Ignored if the images have no redaction layers or annotations are not to be printed at all (DocumentPart = PrintType.ImagesOnly). 
        /// </summary>
        public bool IncludeRedactions { get; set; }


        /// <summary>
        /// Specifies whether redactions will be printed as black rectangles (true) or transparent (white) rectangles (false).
        /// Ignored if redactions are not to be printed.
        /// </summary>
        public bool BlackoutRedactions { get; set; }


        /// <summary>
        /// Specifies whether sticky notes will be printed, if they exist. 
        /// Ignored if annotations are not to be printed at all (PrintType.ImagesOnly). 
        /// </summary>
        public bool IncludeStickyNotes { get; set; }


        /// <summary>
        /// Specifies whether all annotations, other than sticky notes, will be printed. 
        /// Ignored if annotations are not to be printed at all (PrintType.ImagesOnly).
        /// </summary>
        public bool IncludeOtherAnnotations { get; set; }


        /// <summary>
        /// Specifies whether search hits should be highlighted when printed. 
        /// Ignored if annotations are not to be printed at all (PrintType.ImagesOnly). 
        /// </summary>
        public bool ApplySearchHighlights { get; set; }
    }
}
