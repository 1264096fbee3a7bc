/*
 * Builds a briefcase export request for a repository session and streams the server's reply into a
 * file or back to the caller. Callers first set options and add sources such as entries, searches,
 * volumes, passwords and signing thumbprints. GetStreamFromServer then serializes all of these
 * into one XML packet, sends it with a custom HTTP method, and records the long-running operation
 * named in the reply header. Export runs this synchronously, while BeginExport runs ExportWriter
 * through a delegate and EndExport reports any captured failure. A ManualResetEvent holds progress
 * and cancel calls until the server has replied, and Close releases the operation, the HTTP
 * objects and the event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Obnevio.HttpClient;
using System.Net;
using Obnevio.RepositoryAccess.Properties;
using System.Xml;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Each export method throws while an asynchronous export is running or while a long operation
    /// from an earlier request is still held, so one instance drives one export at a time.
    /// </summary>
    public sealed class BriefcaseExporter : IDisposable
    {
        /// <summary>
        /// Signature run through BeginInvoke and EndInvoke so that ExportWriter executes off the
        /// caller's thread with the already opened destination stream.
        /// </summary>
        delegate void AsyncExporter(Stream destStream);

        /// <summary>
        /// Size of the single buffer that CopyStream reuses for every read from the response
        /// stream.
        /// </summary>
        const int BUFFER_SIZE = 4096;
        /// <summary>
        /// XML namespace for every element of the request packet; elements written with the LF
        /// prefix share it.
        /// </summary>
        const string RepositoryNameSpace = "http://obnevio.com/namespaces/cr/";
        /// <summary>
        /// Response header carrying the GUID of the server-side long operation; a reply without it,
        /// or with an empty value, is treated as malformed.
        /// </summary>
        const string OperationIdHeader = "X-LF-OperationID";

        /// <summary>
        /// Audit reason sent in the id element; it stays 0 unless AuditReasonId is set.
        /// </summary>
        int reasonId = 0;
        /// <summary>
        /// Backing fields for Description and BriefcaseName; their setters reject null, so
        /// commenttext and briefcasename are always written with a value, which is empty by
        /// default.
        /// </summary>
        string comment = "";
        string briefcaseName = "";
        /// <summary>
        /// Sources collected by the Add methods and written inside the entries element in this
        /// order: entries first, then searches, then volumes.
        /// </summary>
        List<SearchSource> searches = new List<SearchSource>();
        List<EntrySource> entries = new List<EntrySource>();
        /// <summary>
        /// AddPassword skips duplicates, so each distinct password is sent once.
        /// </summary>
        List<string> passwords = new List<string>();
        List<int> volumes = new List<int>();
        /// <summary>
        /// Thumbprints are not deduplicated; each added thumbprint is sent as its own element.
        /// </summary>
        List<string> serverSigningThumbprints = new List<string>();
        /// <summary>
        /// Defaults to 9 and is sent as compressionlevel in invariant-culture digits; the property
        /// stores any value as given.
        /// </summary>
        int compressionLevel = 9;
        /// <summary>
        /// Starts true, so includethumbnails is sent as F unless ExcludeThumbnails is set to false.
        /// </summary>
        bool excludeThumbnails = true;

        /// <summary>
        /// HTTP objects kept after GetStreamFromServer so that Close can release them.
        /// </summary>
        HttpConnection connection;
        HttpRequest request;
        HttpResponse response;
        /// <summary>
        /// Set once the server answers with an operation id; CancelExport, GetPercentComplete and
        /// the export guards all act on it.
        /// </summary>
        LongOperation longOperation;
        /// <summary>
        /// Cleared while an export request awaits the server's answer; CancelExport and
        /// GetPercentComplete block on it until then.
        /// </summary>
        ManualResetEvent gotResponseEvent = new ManualResetEvent(true);

        /// <summary>
        /// Non-null from BeginExport until EndExport; it serves as the in-progress flag that blocks
        /// other export calls.
        /// </summary>
        BriefcaseExporter.AsyncExporter exporter;
        /// <summary>
        /// Failure caught on the worker thread by ExportWriter and rethrown, wrapped, by EndExport.
        /// </summary>
        Exception exportException;

        /// <summary>
        /// Records management data is excluded by default, and the format starts at Default, which
        /// GetStreamFromServer writes as version 8.0.
        /// </summary>
        public BriefcaseExporter(Session session)
        {
            if (session == null) throw new ArgumentNullException("session");
            Session = session;
            this.ExcludeRecordsManagementData = true;
            Version = BriefcaseFormat.Default;
        }

        public Session Session { get; private set; }
        public bool ExcludeAnnotations { get; set; }
        public bool ExcludeDocuments { get; set; }
        public bool ExcludeElectronicDocuments { get; set; }
        public bool ExcludeImages { get; set; }
        public bool ExcludeText { get; set; }
        public bool ExcludeUserNames { get; set; }
        public bool ExcludeShortcuts { get; set; }
        public bool ExcludeThumbnails { get { return this.excludeThumbnails; } set { this.excludeThumbnails = value; } }
        public bool ExcludeRecordsManagementData { get; set; }
        public bool IncludeAuditData { get; set; }
        public bool IncludeDocumentSignatures { get; set; }
        public bool IncludeVersionHistory { get; set; }
        public bool PrepareForClientSignature { get; set; }
        public bool PreserveFolderStructure { get; set; }
        public bool RedactDocuments { get; set; }
        public int RecordDestinationLocation { get; set; }
        public int RecordTransferId { get; set; }
        public bool RecordsForAccession { get; set; }
        public string ServerSignatureComments { get; set; }
        public byte[] ServerSignatureImage { get; set; }
        public string ServerSignatureImageMimeType { get; set; }
        public string ServerTimeStampAuthorityProfile { get; set; }
        public BriefcaseFormat Version { get; set; }
        public int CompressionLevel { get { return compressionLevel; } set { compressionLevel = value; } }

        /// <summary>
        /// Get or set the description of the briefcase request. May not be null but may be 
        /// an empty string.
        /// </summary>
        public string Description 
        {
            get { return this.comment; }
            set 
            {
                if (value == null) throw new ArgumentNullException("value");
                this.comment = value; 
            }
        }

        public string BriefcaseName
        {
            get { return this.briefcaseName; }
            set 
            { 
                if (value == null) throw new ArgumentNullException("value");
                this.briefcaseName = value; 
            }
        }

        /// <summary>
        /// Get or set the system-defined audit id value for this briefcase request. <br />
        /// Take the id value from the AuditReason class.
        /// </summary>
        public int AuditReasonId
        {
            get { return reasonId; }
            set 
            { 
                if (reasonId < 0) throw new ArgumentOutOfRangeException("value");
                reasonId = value; 
            }
        }

        /// <summary>
        /// Only the three source lists are emptied; passwords, signing thumbprints and all option
        /// properties carry over to the next request.
        /// </summary>
        public void ClearSources()
        {
            entries.Clear();
            searches.Clear();
            volumes.Clear();
        }

        public void AddEntry(EntryInfo entry)
        {
            AddEntry(entry, BriefcaseSourceOptions.None);
        }

        /// <summary>
        /// An entry whose IsNew is true is skipped silently rather than rejected.
        /// </summary>
        public void AddEntry(EntryInfo entry, BriefcaseSourceOptions options)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            if (entry.IsNew) return;

            AddEntry(entry.Id, options);
        }

        public void AddEntry(int entryId)
        {
            AddEntry(entryId, BriefcaseSourceOptions.None);
        }

        /// <summary>
        /// Any option other than None turns recursion on, which the packet writes as recursion
        /// infinity instead of 1. Ids below 1 are rejected, and duplicate ids are kept and sent
        /// once per call.
        /// </summary>
        public void AddEntry(int entryId, BriefcaseSourceOptions options)
        {
            if (entryId < 1) throw new ArgumentOutOfRangeException("entryId");

            entries.Add(new EntrySource { EntryId = entryId, Recurse = options != BriefcaseSourceOptions.None });
        }

        public void AddSearch(Search search)
        {
            AddSearch(search, BriefcaseSourceOptions.None);
        }

        /// <summary>
        /// Only the search's SearchUuid is kept; it is sent as searchopid with recursion infinity
        /// or 0.
        /// </summary>
        public void AddSearch(Search search, BriefcaseSourceOptions options)
        {
            if (search == null) throw new ArgumentNullException("search");

            searches.Add(new SearchSource { SearchUuid = search.SearchUuid, Recurse = options != BriefcaseSourceOptions.None });
        }

        /// <summary>
        /// Volumes whose IsNew is true are skipped the same way; the id overload rejects values
        /// below 1.
        /// </summary>
        public void AddVolume(VolumeInfo volume)
        {
            if (volume == null) throw new ArgumentNullException("volume");
            if (volume.IsNew) return;

            volumes.Add(volume.Id);
        }

        public void AddVolume(int volumeId)
        {
            if (volumeId < 1) throw new ArgumentOutOfRangeException("volumeId");

            volumes.Add(volumeId);
        }

        /// <summary>
        /// Contains uses ordinal string equality, so two passwords that differ only in case are
        /// both kept.
        /// </summary>
        public void AddPassword(string newPasswd)
        {
            if (newPasswd == null) throw new ArgumentNullException("newPasswd");
            if (!passwords.Contains(newPasswd))
            {
                passwords.Add(newPasswd);
            }
        }

        public void AddServerSigningCertificate(string thumbprint)
        {
            // An empty thumbprint raises ArgumentNullException just as null does.
            if (string.IsNullOrEmpty(thumbprint)) throw new ArgumentNullException("thumbprint");
            serverSigningThumbprints.Add(thumbprint);
        }

        /// <summary>
        /// Synchronous export to a file: the file is created or truncated before any request is
        /// sent, and the server stream is then copied into it until it ends.
        /// </summary>
        public void Export(string outputPath)
        {
            if (exporter != null) throw new InvalidOperationException("BeginExport has already been called and the export is running.");
            if (longOperation != null) throw new InvalidOperationException("Export or BeginExport have already been called.");
            using (FileStream destStream = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 32768))
            {
                // Reset before sending, so a concurrent CancelExport or GetPercentComplete waits
                // until GetStreamFromServer has stored the long operation or failed.
                this.gotResponseEvent.Reset();
                using (Stream sourceStream = GetStreamFromServer())
                {
                    CopyStream(sourceStream, destStream);
                }
            }
        }

        /// <summary>
        /// Returns the live response stream, which the caller reads and disposes; Close still
        /// releases the request and response objects afterwards.
        /// </summary>
        public Stream Export()
        {
            if (exporter != null) throw new InvalidOperationException(Resources.EIC_BRIEFCASING_IN_PROGRESS);
            if (longOperation != null) throw new InvalidOperationException(Resources.EIC_BRIEFCASING_IN_PROGRESS);

            this.gotResponseEvent.Reset();
            return GetStreamFromServer();
        }

        /// <summary>
        /// Opens the destination file on the calling thread, so path and access errors surface
        /// here, then hands it to ExportWriter through BeginInvoke. ExportWriter then owns and
        /// closes the stream; the finally block closes it only if starting the delegate failed.
        /// </summary>
        public IAsyncResult BeginExport(string outputPath, AsyncCallback callback, object state)
        {
            if (exporter != null) throw new InvalidOperationException(Resources.EIC_BRIEFCASING_IN_PROGRESS);
            if (longOperation != null) throw new InvalidOperationException(Resources.EIC_BRIEFCASING_IN_PROGRESS);


            bool ok = false;
            FileStream destStream = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 32768);
            try
            {
                gotResponseEvent.Reset();
                exporter = new AsyncExporter(ExportWriter);
                IAsyncResult asyncResult = exporter.BeginInvoke(destStream, callback, state);
                ok = true;
                return asyncResult;
            }
            finally
            {
                if (!ok)
                {
                    destStream.Close();
                }
            }
        }

        /// <summary>
        /// Waits for ExportWriter through EndInvoke, clears the in-progress flag, and then rethrows
        /// any captured failure as ObnevioRepositoryException with BriefcaseExportError. Without a
        /// running export it returns at once.
        /// </summary>
        public void EndExport(IAsyncResult asyncResult)
        {
            if (exporter == null) return;

            exporter.EndInvoke(asyncResult);
            exporter = null;
            if (exportException != null)
            {
                throw new ObnevioRepositoryException(ErrorCodes.BriefcaseExportError, exportException);
            }
        }

        /// <summary>
        /// Cancels the export.
        /// </summary>
        public bool CancelExport()
        {
            // Blocks until the server answers the export request or the request fails.
            gotResponseEvent.WaitOne();
            // Only an operation still running is canceled; the method returns false when there is
            // no operation or it has already completed or been canceled.
            if (longOperation != null)
            {
                if (!longOperation.IsCompleted && !longOperation.IsCanceled)
                {
                    longOperation.Cancel();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the percent complete of the export.
        /// </summary>
        /// <returns>Percent complete of the briefcase.</returns>
        public int GetPercentComplete()
        {
            // Each call asks the server for fresh progress; -1 means there is no operation yet or
            // it was canceled.
            gotResponseEvent.WaitOne();
            if (longOperation != null && !longOperation.IsCanceled) 
            {
                longOperation.Refresh();
                return longOperation.PercentComplete;
            }
            return -1;
        }

        /// <summary>
        /// Close any open network connections.
        /// </summary>
        public void Close()
        {
            // Errors while closing the long operation are swallowed so the HTTP objects and the
            // event below are still released; the operation reference is cleared only when it was
            // open.
            try
            {
                if (longOperation != null && longOperation.IsOpen)
                {
                    longOperation.Close();
                    longOperation = null;
                }
            }
            catch { }

            if (response != null)
            {
                response.Close();
                response = null;
            }

            if (request != null)
            {
                request.Close();
                request = null;
            }

            if (connection != null)
            {
                connection.Close();
                connection = null;
            }

            if (this.gotResponseEvent != null)
            {
                this.gotResponseEvent.Close();
                this.gotResponseEvent = null;
            }
        }

        /// <summary>
        /// Null until the server has answered an export request with an operation id.
        /// </summary>
        public LongOperation GetLongOperation()
        {
            return longOperation;
        }

        /// <summary>
        /// Explicit implementation, so disposing through a using block runs Close.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }

        /// <summary>
        /// Connects to the server, creates an XML input packet, sends it to the server, and
        /// Gets a response stream that is caller to read the output from.
        /// </summary>
        /// <returns>the stream holding the briefcase data</returns>
        Stream GetStreamFromServer()
        {
            // Writes the exportbriefcase packet field by field. Most Exclude properties are
            // inverted into include flags T or F, optional elements are written only when set, and
            // the sources come last inside entries. For example, with default settings and entry
            // 42 added without options, the packet ends with an entry whose entryuri is
            // /+LF/entry/42 and whose recursion is 1.
            try
            {
            request = Session.CreateRequest(new HttpUrl("/+LF/briefcase"));
            request.Host = Session.Repository.GetIdnName();
            request.Method = "XLFBEXPORT";
            request.ContentType = "application/xml; charset=\"utf-8\"";

            XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
            writer.WriteStartElement("LF", "exportbriefcase", RepositoryNameSpace);
            // Default and Version_8_0 both send 8.0; a value outside the listed cases writes no
            // exportversion element at all.
            switch (Version)
            {
                case BriefcaseFormat.Version_7_0:
                    writer.WriteElementString("exportversion", RepositoryNameSpace, "7.0");
                    break;
                case BriefcaseFormat.Version_7_2:
                    writer.WriteElementString("exportversion", RepositoryNameSpace, "7.2");
                    break;
                case BriefcaseFormat.Default:
                case BriefcaseFormat.Version_8_0:
                    writer.WriteElementString("exportversion", RepositoryNameSpace, "8.0");
                    break;
            }
            writer.WriteElementString("briefcasename", RepositoryNameSpace, BriefcaseName);
            writer.WriteElementString("includeimages", RepositoryNameSpace, ExcludeImages ? "F" : "T");
            writer.WriteElementString("includetext", RepositoryNameSpace, ExcludeText ? "F" : "T");
            writer.WriteElementString("includeelecfiles", RepositoryNameSpace, ExcludeElectronicDocuments ? "F" : "T");
            writer.WriteElementString("includeannotations", RepositoryNameSpace, ExcludeAnnotations ? "F" : "T");
            writer.WriteElementString("includedocuments", RepositoryNameSpace, ExcludeDocuments ? "F" : "T");
            writer.WriteElementString("redactfiles", RepositoryNameSpace, RedactDocuments ? "T" : "F");
            writer.WriteElementString("includeheirarchy", RepositoryNameSpace, PreserveFolderStructure ? "T" : "F");
            writer.WriteElementString("includeusernames", RepositoryNameSpace, ExcludeUserNames ? "F" : "T");
            writer.WriteElementString("includelinks", RepositoryNameSpace, ExcludeShortcuts ? "F" : "T");
            writer.WriteElementString("includermdata", RepositoryNameSpace, ExcludeRecordsManagementData ? "F" : "T");
            writer.WriteElementString("compressionlevel", RepositoryNameSpace, CompressionLevel.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("includeauditdata", RepositoryNameSpace, IncludeAuditData ? "T" : "F");

            // These records management elements are left out when their value is zero or negative,
            // so 0 works as not set.
            if (RecordTransferId > 0)
            {
                writer.WriteElementString("transferid", RepositoryNameSpace, XmlConvert.ToString(RecordTransferId));
            }

            if (RecordsForAccession)
            {
                writer.WriteElementString("foraccession", RepositoryNameSpace, "T");
            }

            if (RecordDestinationLocation > 0)
            {
                writer.WriteElementString("locationid", RepositoryNameSpace, RecordDestinationLocation.ToString(CultureInfo.InvariantCulture));
            }

            writer.WriteElementString("includedocsignatures", RepositoryNameSpace, IncludeDocumentSignatures ? "T" : "F");
            writer.WriteElementString("includesignature", RepositoryNameSpace, PrepareForClientSignature ? "T" : "F");

            // The image goes out as Base64 together with its MIME type, which falls back to an
            // empty string when unset; with no image, neither element appears.
            if (ServerSignatureImage != null && ServerSignatureImage.Length > 0)
            {
                writer.WriteElementString("LF", "signatureimage", RepositoryNameSpace, Convert.ToBase64String(ServerSignatureImage));
                writer.WriteElementString("LF", "signatureimagemime", RepositoryNameSpace, ServerSignatureImageMimeType ?? "");
            }

            if (!string.IsNullOrEmpty(ServerSignatureComments))
            {
                writer.WriteElementString("LF", "comment", RepositoryNameSpace, ServerSignatureComments);
            }

            writer.WriteElementString("id", RepositoryNameSpace, AuditReasonId.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("commenttext", RepositoryNameSpace, Description);
            // Fixed value sent with every request, whatever the settings.
            writer.WriteElementString("aetype", RepositoryNameSpace, "32");
            writer.WriteElementString("includevhist", RepositoryNameSpace, IncludeVersionHistory ? "T" : "F");

            // Passwords and thumbprints each become repeated elements, in the order they were
            // added.
            foreach (string password in passwords)
            {
                writer.WriteElementString("LF", "passwd", RepositoryNameSpace, password);
            }

            foreach (string thumbprint in serverSigningThumbprints)
            {
                writer.WriteElementString("LF", "thumbprint", RepositoryNameSpace, thumbprint);
            }

            // The profile name is nested inside a tsaprofile element, and only when a profile is
            // set.
            if (!string.IsNullOrEmpty(ServerTimeStampAuthorityProfile))
            {
                writer.WriteStartElement("LF", "tsaprofile", RepositoryNameSpace);
                writer.WriteElementString("LF", "name", RepositoryNameSpace, ServerTimeStampAuthorityProfile);
                writer.WriteEndElement();
            }

            writer.WriteElementString("includethumbnails", RepositoryNameSpace, ExcludeThumbnails ? "F" : "T");

            writer.WriteStartElement("LF", "entries", RepositoryNameSpace);
            for (int i = 0; i < entries.Count; i++)
            {
                writer.WriteStartElement("LF", "entry", RepositoryNameSpace);
                writer.WriteElementString("entryuri", RepositoryNameSpace, "/+LF/entry/" + entries[i].EntryId.ToString(CultureInfo.InvariantCulture));
                // Entries without recursion send 1, while searches and volumes without recursion
                // send 0.
                writer.WriteElementString("recursion", RepositoryNameSpace, entries[i].Recurse ? "infinity" : "1");
                writer.WriteEndElement();
            }
            for (int i = 0; i < searches.Count; i++)
            {
                writer.WriteStartElement("LF", "searchresult", RepositoryNameSpace);
                writer.WriteElementString("searchopid", RepositoryNameSpace, searches[i].SearchUuid);
                writer.WriteElementString("recursion", RepositoryNameSpace, searches[i].Recurse ? "infinity" : "0");
                writer.WriteEndElement();
            }

            // Volumes are always exported without recursion.
            for (int i = 0; i < volumes.Count; i++)
            {
                writer.WriteStartElement("LF", "volume", RepositoryNameSpace);
                writer.WriteElementString("volumeid", RepositoryNameSpace, volumes[i].ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("recursion", RepositoryNameSpace, "0");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
            // Closing the writer flushes the finished XML into the request stream before
            // SendRequest sends it.
            writer.Close();

            // Any status other than 200 is turned into an exception by ProtocolUtil.DecodeError
            // and thrown.
            response = request.SendRequest();

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw ProtocolUtil.DecodeError(response);
            }

            if (!response.Headers.ContainsKey(OperationIdHeader))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            string longId = response.GetResponseHeader(OperationIdHeader);
            if (string.IsNullOrEmpty(longId))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            // The header value must parse as a GUID, or the Guid constructor throws
            // FormatException. The operation is stored before the event is set, so released
            // waiters can see it.
            longOperation = new LongOperation(new Guid(longId), Session);
            gotResponseEvent.Set();
            return response.GetResponseStream();
            }
            finally
            {
                // Also set when the request fails, so waiters are released.
                gotResponseEvent.Set();
            }
        }
    
        /// <summary>
        /// Worker body for BeginExport: it runs the same request and copy as Export, stores any
        /// exception instead of letting it escape the delegate thread, and always closes the
        /// destination file.
        /// </summary>
        void ExportWriter(Stream destStream)
        {
            // Cleared first so that a failure from an earlier run is not reported by this run's
            // EndExport.
            exportException = null;
            try
            {
                using (Stream sourceStream = GetStreamFromServer())
                {
                    CopyStream(sourceStream, destStream);
                }

                destStream.Flush();
            }
            catch (Exception e)
            {
                exportException = e;
            }
            finally
            {
                destStream.Close();
            }
        }

        /// <summary>
        /// Copies until Read returns 0; each chunk is at most 4096 bytes, and only the bytes
        /// actually read are written.
        /// </summary>
        private static void CopyStream(Stream sourceStream, Stream destStream)
        {
            byte[] buf = new byte[BUFFER_SIZE];
            int count;
            while ((count = sourceStream.Read(buf, 0, buf.Length)) > 0)
            {
                destStream.Write(buf, 0, count);
            }
        }

        /// <summary>
        /// Value types that each hold one queued source until the packet is written.
        /// </summary>
        struct SearchSource
        {
            public string SearchUuid { get; set; }
            public bool Recurse { get; set; }
        }

        struct EntrySource
        {
            public int EntryId { get; set; }
            public bool Recurse { get; set; }
        }
    }
}
