using System;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
#pragma warning disable 1591

    /// <summary>
    /// Supports some methods related to folders.
    /// </summary>
    public static class Folder
    {
        #region public methods

        /// <summary>
        /// Creates a new folder by specifying its parent folder and name.
        /// </summary>
        /// <param name="parentFolder">The parent folder in which the new folder will be created.</param>
        /// <param name="name">Name of the new folder.</param>
        /// <param name="options">Whether to automatically rename.</param>
        /// <param name="session">The session.</param>
        /// <returns>The ID of the new folder.</returns>
        public static int Create(FolderInfo parentFolder, string name, EntryNameOption options, Session session)
        {
            // The new path is built from the parent's path, and the parent's lock token is passed
            // along with it.
            if (parentFolder == null)
                throw new ArgumentNullException("parentFolder");

            // local syntax check should be more stringent than server checks.
            if (!Entry.IsValidEntryName(name))
                throw new ArgumentException("Folder name is invalid.", "name");

            if (session == null)
                throw new ArgumentNullException("session");

            // No volume name is passed, because a folder created under a parent is never a root
            // folder.
            return Entry.MakeDocFolder(EntryPath.Make(parentFolder.Path, name), null, 
                EntryType.Folder, parentFolder.LockToken, 
                options, session);
        }


        /// <summary>
        /// Creates a new folder by specifying its path.
        /// </summary>
        /// <param name="folderPath">Path to the new folder.</param>
        /// <param name="volumeName">The name of the volume on which to create the folder. This parameter should be
        /// used only when creating a root folder. Specify <b>null</b> in other cases.</param>
        /// <param name="options">Whether to automatically rename.</param>
        /// <param name="session">The session.</param>
        /// <returns>The ID of the new folder.</returns>
        public static int Create(string folderPath, string volumeName, EntryNameOption options, Session session)
        {
            // Only the leading backslash is checked here. Any further validation of the path is
            // left to the server.
            if (folderPath == null || !folderPath.StartsWith("\\", StringComparison.Ordinal))
                throw new ArgumentException("FolderPath is invalid.", "folderPath");

            if (session == null)
                throw new ArgumentNullException("session");

            // No lock token is passed when only a path is given.
            return Entry.MakeDocFolder(folderPath, volumeName, EntryType.Folder, null, options, session);
        }


        /// <summary>
        /// Creates a new record series in the repository by specifying its parent and name.
        /// </summary>
        /// <param name="parent">Parent of the new record series.</param>
        /// <param name="name">Name of the new record series.</param>
        /// <param name="code">Code of the new record series.</param>
        /// <param name="options">Whether to automatically rename.</param>
        /// <param name="session">Session.</param>
        /// <returns>ID of the new record series.</returns>
        public static int CreateRecordSeries(FolderInfo parent, string name, string code, 
            EntryNameOption options, Session session)
        {
            if (parent == null)
                throw new ArgumentNullException("parent");

            // Only null or empty names are rejected. Unlike Folder.Create, the stricter
            // IsValidEntryName check is not applied.
            if (String.IsNullOrEmpty(name))
                throw new ArgumentException("RecordSeries name cannot be null or empty.", "name");

            if (code == null)
                throw new ArgumentNullException("code");

            // A record series may sit only under another record series or directly under the root.
            if (parent.EntryType != EntryType.RecordSeries && parent.Path != "\\")
                throw new ArgumentException("A record series cannot be child of normal folder.");

            if (session == null)
                throw new ArgumentNullException("session");

            // The info is bound to the session first; its Id is read back after MakeRecordSeries.
            RecordSeriesInfo recordSeriesInfo = new RecordSeriesInfo(session);
            recordSeriesInfo.Name = name;
            recordSeriesInfo.Code = code;
            Entry.MakeRecordSeries(EntryPath.Make(parent.Path, name), recordSeriesInfo, options, session);
            // Id is read from the same object passed to MakeRecordSeries, which is where the new
            // ID is expected to be stored.
            return recordSeriesInfo.Id;
        }

        /// <summary>
        /// Creates a new record series by specifying it path.
        /// </summary>
        /// <param name="recordSeriesPath">Path of the new record series.</param>
        /// <param name="code">Code of the new record series.</param>
        /// <param name="volumeName">The name of the volume on which to create the record series.
        /// This parameter should only be usepd when creating a record series at the root folder.
        /// Specify <b>null</b> in other cases.</param>
        /// <param name="options">Whether to automatically rename.</param>
        /// <param name="session">Session.</param>
        /// <returns>ID of the new record series.</returns>
        public static int CreateRecordSeries(string recordSeriesPath, string code,
            string volumeName, EntryNameOption options, Session session)
        {
            if (recordSeriesPath == null || !recordSeriesPath.StartsWith(@"\", StringComparison.Ordinal))
                throw new ArgumentException("RecordSeries path is invalid.", "recordSeriesPath");

            if (code == null)
                throw new ArgumentNullException("code");

            if (session == null)
                throw new ArgumentNullException("session");

            // The series name is taken from the last path component. The parent's type is not
            // checked in this overload.
            EntryPath entryPath = new EntryPath(recordSeriesPath);
            RecordSeriesInfo recordSeriesInfo = new RecordSeriesInfo(session);
            recordSeriesInfo.Name = entryPath.EntryName;
            recordSeriesInfo.Code = code;
            Entry.MakeRecordSeries(recordSeriesPath, recordSeriesInfo, options, session);
            return recordSeriesInfo.Id;
        }


        /// <summary>
        /// Gets the root folder of the repository.
        /// </summary>
        /// <param name="session">Session</param>
        /// <returns>The <see cref="FolderInfo"/> of the root folder.</returns>
        public static FolderInfo GetRootFolder(Session session)
        {
            // The root is addressed by the single-backslash path.
            return Folder.GetFolderInfo(@"\", session);
        }

        /// <summary>
        /// Represents a folder in the repository by specifying its ID.
        /// </summary>
        /// <param name="entryId">Entry ID</param>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="FolderInfo"/> that contains information about the folder with
        /// the specified ID.
        /// </returns>
        public static FolderInfo GetFolderInfo(int entryId, Session session)
        {
            if (entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");

            if (session == null)
                throw new ArgumentNullException("session");

            // Bound to the session first and then loaded by Refresh, in the same way as tags.
            FolderInfo folderInfo = new FolderInfo(entryId, session);
            folderInfo.Refresh(false);

            return folderInfo;
        }

        /// <summary>
        /// Represents a folder in the repository by specifying its folder path.
        /// </summary>
        /// <param name="path">Path to a folder.</param>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="FolderInfo"/> that contains information about the folder at
        /// the given path.
        /// </returns>
        public static FolderInfo GetFolderInfo(string path, Session session)
        {
            if (path == null || !path.StartsWith(@"\", StringComparison.Ordinal))
                throw new ArgumentException("Entry path is invalid.", "path");

            if (session == null)
                throw new ArgumentNullException("session");

            FolderInfo folderInfo = new FolderInfo(path, session);
            folderInfo.Refresh(false);

            return folderInfo;
        }

        /// <summary>
        /// Gets a <see cref="FolderInfo"/> by specifying its parent and name.
        /// </summary>
        /// <param name="parentFolder">Parent folder.</param>
        /// <param name="childName">Name of the child folder.</param>
        /// <param name="session">Session.</param>
        /// <returns>A <see cref="FolderInfo"/> that contains information about the child folder.</returns>
        /// <exception cref="ArgumentNullException">Either parent or session is null.</exception>
        /// <exception cref="ArgumentException">Name is empty or starts with a backslash.</exception>
        public static FolderInfo GetFolderInfo(FolderInfo parentFolder, string childName, Session session)
        {
            if (parentFolder == null)
                throw new ArgumentNullException("parentFolder");

            // A child name that starts with a backslash would make the combined path read as
            // absolute, so it is rejected.
            if (String.IsNullOrEmpty(childName) || childName.StartsWith(@"\", StringComparison.Ordinal))
                throw new ArgumentException("Entry name is invalid.", "childName");

            if (session == null)
                throw new ArgumentNullException("session");

            return GetFolderInfo(EntryPath.Make(parentFolder.Path, childName), session);
        }


        /// <summary>
        /// Gets a <see cref="RecordSeriesInfo"/> object representing the record series with the 
        /// specified ID.
        /// </summary>
        /// <param name="entryId">Entry ID</param>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="RecordSeriesInfo"/> that contains information about the 
        /// record series with the given ID.
        /// </returns>
        public static RecordSeriesInfo GetRecordSeriesInfo(int entryId, Session session)
        {
            if (entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");

            if (session == null)
                throw new ArgumentNullException("session");

            RecordSeriesInfo info = new RecordSeriesInfo(entryId, session);
            info.Refresh(false);

            return info;
        }

        /// <summary>
        /// Gets a <see cref="RecordSeriesInfo"/> object representing the record series with the 
        /// specified entry path.
        /// </summary>
        /// <param name="path">Path to a record series.</param>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="RecordSeriesInfo"/> that contains information about the
        /// record series at the given path.
        /// </returns>
        public static RecordSeriesInfo GetRecordSeriesInfo(string path, Session session)
        {
            if (path == null || !path.StartsWith(@"\", StringComparison.Ordinal))
                throw new ArgumentException("Entry path is invliad.", "path");

            if (session == null)
                throw new ArgumentNullException("session");

            RecordSeriesInfo info = new RecordSeriesInfo(path, session);
            info.Refresh(false);

            return info;
        }

        /// <summary>
        /// Gets the statistics of the folder whose entry ID is the one given. 
        /// Statistics are given for the folder itself
        /// and all its descendants. 
        /// </summary>
        /// <param name="entryId">The entry ID of the specified folder.</param>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="FolderStatistics"/> that contains statistics information about
        /// the given folder.
        /// </returns>
        public static FolderStatistics GetStatistics(int entryId, Session session)
        {
            // Defaults to the whole subtree.
            return Folder.GetStatistics(entryId, EntryDepth.Infinite, session);
        }

        /// <summary>
        /// Gets the statistics of the folder whose entry ID is the one given, using given depth.
        /// Statistics are given for the folder itself
        /// and its descendants at the level corresponding to the specified depth.
        /// </summary>
        /// <param name="entryId">The entry ID of the specified folder.</param>
        /// <param name="depth"><see cref="EntryDepth"/> enumeration.</param>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="FolderStatistics"/> that contains statistics information about
        /// the given folder.
        /// </returns>
        public static FolderStatistics GetStatistics(int entryId, 
            EntryDepth depth, 
            Session session)
        {
            if (entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");

            // SelfOnly is rejected, because statistics are defined over descendants.
            if (depth == EntryDepth.Zero)
                throw new ArgumentException("Invalid entry depth", "depth");

            if (session == null)
                throw new ArgumentNullException("session");

            return new FolderStatistics(Entry.GetUri(entryId), depth, session);
        }

        /// <summary>
        /// Gets the statistics of the specified folder. Statistics are given for the folder itself
        /// and all its descendants.
        /// </summary>
        /// <param name="path">The path to the specified folder.</param>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="FolderStatistics"/> that contains statistics  information
        /// about the specified folder.
        /// </returns>
        public static FolderStatistics GetStatistics(string path, Session session)
        {
            return Folder.GetStatistics(path, EntryDepth.Infinite, session);
        }

        /// <summary>
        /// Gets the statistics of the specified folder, using given depth.
        /// Statistics are given for the folder itself
        /// and its descendants at the level corresponding to the specified depth.
        /// </summary>
        /// <param name="path">The path of the specified folder.</param>
        /// <param name="depth"><see cref="EntryDepth"/> enumeration.</param>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="FolderStatistics"/> that contains statistics  information
        /// about the specified folder.
        /// </returns>
        public static FolderStatistics GetStatistics(string path, 
            EntryDepth depth,
            Session session)
        {
            if (path == null || !path.StartsWith(@"\", StringComparison.Ordinal))
                throw new ArgumentException("Entry path is invalid.", "path");

            // Same depth rule as the ID overload.
            if (depth == EntryDepth.Zero)
                throw new ArgumentException("Invalid entry depth", "depth");

            if (session == null)
                throw new ArgumentNullException("session");

            return new FolderStatistics(Entry.GetUri(path), depth, session);
        }

        #endregion public methods

        #region internal methods

        internal static string GetNameSuggestionFromServer(HttpUrl url, 
            bool isSubToken,
            Session session)
        {
            // This changes the caller's url in place by adding the name-suggestion operation to
            // its query.
            url.InsertQuery(ProtocolUtil.OpQueryKey,
                ProtocolUtil.NameSuggestionOp);

            using (Obnevio.HttpClient.HttpRequest req = session.CreateRequest(url))
            {
                // When isSubToken is false, the request explicitly declines sub-tokens.
                if (!isSubToken)
                    req.Headers.Add(ProtocolUtil.SubTokensHeader,
                        ProtocolUtil.NoValue);

                using (Obnevio.HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if ((int)resp.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(resp);

                    XmlReader rdr = XmlUtil.GetStdReader(resp.GetResponseStream());
                    // A response without a name element is treated as malformed rather than as an
                    // empty suggestion.
                    if (!rdr.ReadToFollowing("name", XmlUtil.LfNamespace))
                    {
                        rdr.Close();
                        throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                    }
                    // The reader is closed before returning on both the success path and the error
                    // path.
                    string result = rdr.ReadElementContentAsString();
                    rdr.Close();
                    return result;
                }
            }
        }

        #endregion internal methods

    }
}
