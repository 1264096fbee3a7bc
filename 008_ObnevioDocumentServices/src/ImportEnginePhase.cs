using Obnevio.DocumentServices.ZipLib;
using Obnevio.DocumentServices.ZipLib.Tar;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Specifies the state of the current Lpi upload.
    /// </summary>
    public enum ImportEnginePhase
    {
        /// <summary>
        /// The state when LPI has not started
        /// </summary>
        NotStarted,
        /// <summary>
        /// The state when lpi data files are validated
        /// </summary>
        Validating,
        /// <summary>
        /// The state when necessary data structures are prepared before compressing
        /// </summary>
        Preparing,
        /// <summary>
        /// The state when lpi data files are parsed
        /// </summary>
        Parsing,
        /// <summary>
        /// The state when lpi data files are compressed
        /// </summary>
        Compressing,
        /// <summary>
        /// The state when lpi files are imported
        /// </summary>
        Importing,
        /// <summary>
        /// The state when clean up of temporary files and directories occur
        /// </summary>
        CleaningUp,
        /// <summary>
        /// The state when the LPI import completed
        /// </summary>
        Completed,
        /// <summary>
        /// The state when LPI import failed 
        /// </summary>
        Failed,
    }
}
