using System;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Specifies information about a volume export.
    /// </summary>
    /// <seealso cref="Volume.BeginExport(VolumeExportSettings)" />
    /// <seealso cref="Volume.ExportPobj(Pobj,VolumeExportSettings)" />
    [Serializable]
    public sealed class VolumeExportSettings
    {
        /// <summary>
        /// The server path to export to.
        /// </summary>
        private string path;

        /// <summary>
        /// Initializes a new instance of the VolumeExportSettings class.
        /// </summary>
        public VolumeExportSettings()
        {
            // Defaults: file content is copied and the target format is Version8; other flags
            // start false and Path starts null.
            this.CopyFiles = true;
            this.VolumeFormatVersion = VolumeFormatVersion.Version8;
        }

        /// <summary>
        /// Specifies if object's associated file content should be copied to the target volume or not.
        /// </summary>
        /// <remarks>
        /// <para>
        ///	If true, the associated file content of fixed and removable files will be copied to the target volume.
        /// </para>
        /// <para>
        /// If false, the object metadata will be copied over to the target volume 
        /// without copying the object's associated file content.
        /// </para>
        /// <para>
        /// For objects stored in the removable files directory, the location partition of the file parts 
        /// will be updated to match the export volume's current backup partition. Files exported without
        /// their associated file content will be marked as unsynchronized once imported into
        /// the target repository.
        /// </para>
        /// <note type="note">
        /// This parameter is set to true by default.
        /// </note>
        /// </remarks>
        /// <seealso cref="Volume.BeginExport(VolumeExportSettings)" />
        /// <seealso cref="Volume.ExportPobj(Pobj,VolumeExportSettings)" />
        public bool CopyFiles { get; set; }

        /// <summary>
        /// Specifies if this export should export shortcuts related to the objects exported or not.
        /// </summary>
        /// <remarks>
        /// <para>
		/// If true, the shortcuts attached to the objects exported will be copied 
		/// to the target volume in addition to the objects exported. Each shortcut to be exported
		/// must have a classification object that is currently in the same volume as one of the objects exported.
		/// </para>
        /// <para>
        /// If false, no shortcuts will be exported.
        /// </para>
        /// <note type="note">This parameter is set to false by default.</note>
        /// </remarks>
        /// <seealso cref="Volume.BeginExport(VolumeExportSettings)" />
        /// <seealso cref="Volume.ExportPobj(Pobj,VolumeExportSettings)" />
        public bool IncludeShortcuts { get; set; }

        /// <summary>
        /// Server path to which the object(s) should be exported (e.g "\\FileServer1\Path1\").
        /// </summary>
        /// <remarks>
        /// <para>
        /// This path must not already exist on the server, otherwise the call will fail.
        /// </para>
        /// </remarks>
        /// <seealso cref="Volume.ExportPobj(Pobj,VolumeExportSettings)" />
        public string Path 
        { 
            get
            {
            	return path;
            }
            set
            {
                // Null or empty is rejected, yet Path stays null until first set, so callers
                // needing a path must check it.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("value");
                }
                path = value;
            }
        }

        /// <summary>
        /// The format version of the volume to which export will be completed.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// VolumeFormatVersion.Version7.x or higher is required in order to export an entire volume
        /// via the web service.
        /// </note>
        /// </remarks>
        /// <seealso cref="Volume.BeginExport(VolumeExportSettings)" />
        /// <seealso cref="Volume.ExportPobj(Pobj, VolumeExportSettings)" />
        public VolumeFormatVersion VolumeFormatVersion { get; set; }

        /// <summary>
        /// Optional encryption password
        /// </summary>
        public String Password { get; set;}

        /// <summary>
        /// Specifies that volume content should be compressed
        /// </summary>
        public bool CompressFiles { get; set;}

        /// <summary>
        /// Specifies that volume content should be encrypted
        /// </summary>
        public bool EncryptFiles { get; set; }
    }
}
