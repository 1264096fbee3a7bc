using System;

namespace Obnevio.ClientAutomation
{
    /// <summary>
    /// Specifies options for importing new documents and pages via Obnevio Scan
    /// </summary>
    /// 
    [Serializable]
    public class ScanOptions
    {
        /// <summary>
        /// Starting values for a scan; the connection fields are all empty, so a caller supplies
        /// either a connection string or separate server details.
        /// </summary>
        public ScanOptions()
        {
            // clear connection string by default, because we may end up using a given set of
            // server/repo/userName/password specifically for this transaction.
            this.ConnectionString = "";
            // Empty strings rather than null; an empty user name means the current Windows user is
            // used and an empty password means a prompt.
            this.ServerName = "";
            this.RepositoryName = "";
            this.UserName = "";
            this.Password = "";
            // default to scanning a new document vs. pages
            this.IsDocument = true;
            // Starts at -3 and is read only for Edit and Revise; being negative, it is not a real
            // 1-based page, so callers inserting pages should set it.
            this.InsertPagesAt = -3;
            // wait for Obnevio Scan to close before returning
            this.WaitForExit = true;
        }


        #region Connection Properties

        /// <summary>
        /// Complete connection string formatted for Obnevio Scan. 
        /// 
        /// If this value is set to a non-empty value, no server, repository, user name or password is necessary.
        /// </summary>
        public string ConnectionString { get; set; }


        /// <summary>
        /// The name of the Obnevio server to which to connect. 
        /// If ConnectionString is not empty, this value is ignored.
        /// </summary>
        public string ServerName { get; set; }


        /// <summary>
        /// The name of the repository to be accessed on the Obnevio server.
        /// If ConnectionString is not empty, this value is ignored.
        /// </summary>
        public string RepositoryName { get; set; }


        /// <summary>
        /// Indicates whether a secure connection should be used.
        /// </summary>
        public bool IsSecureConnection { get; set; }


        /// <summary>
        /// The name of the user. If left empty, the currently logged in user to Windows is used
        /// for authentication. 
        /// 
        /// If ConnectionString is not empty, this value is ignored.
        /// </summary>
        public string UserName { get; set; }


        /// <summary>
        /// The past in password for authentication.
        /// If empty, user will be prompted for password.
        /// 
        /// If ConnectionString is not empty, this value is ignored.
        /// </summary>
        public string Password { get; set; }


        /// <summary>
        /// (REQUIRED regardless of connection method) The scan mode operation to execute.
        /// </summary>
        public ScanMode ScanMode { get; set; }

        #endregion


        /// <summary>
        /// (REQUIRED for all operations except ScanMode.New) Entry ID of the document or folder to act on. 
        /// If ScanMode = ScanMode.Edit or ScanMode.Revise, this is the document or folder to edit; 
        ///                                          if ScanMode = ScanMode.Export, this is the document to export
        /// </summary>
        public int EntryId { get; set; }


        /// <summary>
        /// Indicates whether a document or folder is to be imported when ScanMode = ScanMode.New
        /// </summary>
        public bool IsDocument { get; set; }


        /// <summary>
        /// 1-based page number of where (within the existing document EntryID) the newly imported
        /// pages should be placed. 
        /// 
        /// This value is only used when ScanMode = ScanMode.Edit or ScanMode = ScanMode.Revise.
        /// This parameter defaults to -3.
        /// </summary>
        public int InsertPagesAt { get; set; }


        /// <summary>
        /// Indicates whether the application should close after storing pages to a Obnevio repository. 
        /// This parameter takes effect only when acquisitions are triggered from the Obnevio Web Link. 
        /// This parameter does not indicate whether the plug-in should close after Import, Revise, or Export operations.
        /// It only takes effect after a stored request message arrives from Web Link. 
        /// </summary>
        public bool CloseAfterStoring { get; set; }


        /// <summary>
        /// True to wait for LFScan.exe to close before returning.
        /// </summary>
        public bool WaitForExit { get; set; }
    }
}
