using System;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Obnevio.RepositoryAccess.Properties;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /** 
     * Encapsulates the state and the results of a volume checksum verification operation
     */
    public sealed class VolumeChecksumReport
    {
        /** 
         * Constructs a new VolumeChecksumReport.
         * 
         * @param volumeId
         *            The <see cref = "VolumeInfo.Id"/> of the volume to verify.
         *            
         * @param samplePercent
         *            A percentage value that indicates what fraction of the files in the volume should be verified. Generally, 
         *            the larger this percentage, the longer the verification operation takes. This value must be greater than zero 
         *            and less than or equal to 100. If it is equal to 100, <b>all</b> the files will be verified. 
         *            
         * @param session
         *            The Session used to create new request(s)
         */
        public VolumeChecksumReport(int volumeId, int samplePercent, Session session)
            : this(new VolumeInfo(volumeId, session), samplePercent)
        {
        }

        /** 
         * Constructs a new VolumeChecksumReport.
         * 
         * @param volumeName
         *            The <see cref = "VolumeInfo.Name"/> of the volume to verify.
         *            
         * @param samplePercent
         *            A percentage value that indicates what fraction of the files in the volume should be verified. Generally, this
         *            percentage value must be greater than zero and less than or equal to 100. If it is equal to 100, all the
         *            files will be verified.
         *            
         * @param session
         *            The Session used to create new request(s)
         */
        public VolumeChecksumReport(string volumeName, int samplePercent, Session session)
            : this(new VolumeInfo(volumeName, session), samplePercent)
        {
        }

        /** 
         * Constructs a vlume checksum report from a long operation.
         * 
         * @param operation
         *            the LongOperation from which to construct the volume checksum report.
         */
        public static VolumeChecksumReport ConstructReport(LongOperation operation)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }
            // The parameterless constructor skips starting a new operation. The report attaches to
            // the given one and is filled only if it has already completed.
            VolumeChecksumReport report = new VolumeChecksumReport();
            report.Operation = operation;
            report.Refresh();
            return report;
        }

        private Dictionary<string, string> props = new Dictionary<string, string>(8);

        /// <summary>
        /// One lazily parsed slot per report list: 0-2 attachment, 3-5 electronic and 6-8 image,
        /// each as mismatches, missing checksums and missing data. The slots are reset whenever a
        /// report is parsed, so a list read before Refresh completes is parsed again afterwards.
        /// </summary>
        private Array[] results = new Array[9];

        internal VolumeChecksumReport(VolumeInfo volume, int samplePercent)
        {
            // Accepts 1 through 100 inclusive; 100 verifies every file.
            if (samplePercent <= 0 || samplePercent > 100)
            {
                throw new ArgumentOutOfRangeException("samplePercent");
            }

            // A volume built from a name has no id yet, so it is loaded from the server before its
            // id goes into the query.
            if (volume.Id <= 0)
            {
                volume.Refresh(false);
            }

            Volume = volume;
            SamplePercent = samplePercent;

            HttpUrl url = new HttpUrl("/+LF/volcksum");
            url.InsertQuery("id", volume.Id);
            url.InsertQuery("samplepct", samplePercent);
            // Only starts the server-side operation. The report fields stay empty until Refresh
            // sees the operation completed.
            GetLongOperation(url, Volume.Session);
        }

        /**
         * Instantiates an empty VolumeChecksumReport.
         */
        internal VolumeChecksumReport()
        {
        }

        /** 
         * The Volume for which to display checksum verification.
         */
        public VolumeInfo Volume { get; private set; }

        /** 
         * A percentage value that indicates what fraction of the files in the volume should be verified.
         */
        public int SamplePercent { get; private set; }

        /** 
         * The LongOperation that performs this verification operation.
         */
        public LongOperation Operation { get; private set; }

        /** 
         * The attachment files that did not pass verification.
         */
        public AttachmentFileIdentifier[] AttachmentFileMismatches
        {
            get
            {
                if (results[0] == null)
                {
                    results[0] = AttachmentFileIdentifier.ParseIds(GetString("attachmismatches"));
                }
                return (AttachmentFileIdentifier[])results[0];
            }
        }

        /**
         * The attachment files that are missing checksums.
         */
        public AttachmentFileIdentifier[] AttachmentFilesMissingChecksum
        {
            get
            {
                if (results[1] == null)
                {
                    results[1] = AttachmentFileIdentifier.ParseIds(GetString("attachmissingcksums"));
                }
                return (AttachmentFileIdentifier[])results[1];
            }
        }

        /** 
         * The attachment files whose data on disk could not be found.
         */
        public AttachmentFileIdentifier[] AttachmentFilesMissingData
        {
            get
            {
                if (results[2] == null)
                {
                    results[2] = AttachmentFileIdentifier.ParseIds(GetString("attachmissingdata"));
                }
                return (AttachmentFileIdentifier[])results[2];
            }
        }

        /** 
         * The number of attachment files that have been verified. 
         */
        public int AttachmentFilesChecked
        {
            get { return GetInt("attachtotalchecked"); }
        }

        /** 
         * The electronic files that did not pass verification. 
         */
        public ElectronicFileIdentifier[] ElectronicFileMismatches
        {
            get
            {
                if (results[3] == null)
                {
                    results[3] = ElectronicFileIdentifier.ParseIds(GetString("elecmismatches"));
                }
                return (ElectronicFileIdentifier[])results[3];
            }
        }

        /** 
         * The electronic files that are missing checksums. 
         */
        public ElectronicFileIdentifier[] ElectronicFilesMissingChecksum
        {
            get
            {
                if (results[4] == null)
                {
                    results[4] = ElectronicFileIdentifier.ParseIds(GetString("elecmissingcksums"));
                }
                return (ElectronicFileIdentifier[])results[4];
            }
        }

        /** 
         * The electronic files whose data on disk could not be found.
         */
        public ElectronicFileIdentifier[] ElectronicFilesMissingData
        {
            get
            {
                if (results[5] == null)
                {
                    results[5] = ElectronicFileIdentifier.ParseIds(GetString("elecmissingdata"));
                }
                return (ElectronicFileIdentifier[])results[5];
            }
        }

        /** 
         * The number of electronic files that have been verified. 
         */
        public int ElectronicFilesChecked
        {
            get { return GetInt("electotalchecked"); }
        }

        /** 
         * The image files that did not pass verification. 
         */
        public ImageFileIdentifier[] ImageFileMismatches
        {
            get
            {
                if (results[6] == null)
                {
                    results[6] = ImageFileIdentifier.ParseIds(GetString("imgmismatches"));
                }
                return (ImageFileIdentifier[])results[6];
            }
        }

        /** 
         * The image files that are missing checksums. 
         */
        public ImageFileIdentifier[] ImageFilesMissingChecksum
        {
            get
            {
                if (results[7] == null)
                {
                    results[7] = ImageFileIdentifier.ParseIds(GetString("imgmissingcksums"));
                }
                return (ImageFileIdentifier[])results[7];
            }
        }

        /** 
         * The image files whose data on disk could not be found.
         */
        public ImageFileIdentifier[] ImageFilesMissingData
        {
            get
            {
                if (results[8] == null)
                {
                    results[8] = ImageFileIdentifier.ParseIds(GetString("imgmissingdata"));
                }
                return (ImageFileIdentifier[])results[8];
            }
        }

        /** 
         * The number of image files that have been verified. 
         */
        public int ImageFilesChecked
        {
            get { return GetInt("imgtotalchecked"); }
        }

        /** 
         * Refreshes the VolumeChecksumReport.
         *
         * @return true if the operation was completed. Otherwise, false.
         */
        public bool Refresh()
        {
            if (Operation == null)
            {
                return false;
            }

            // A refresh is made only while the operation is unfinished. The second check picks up
            // a completion caused by that refresh.
            if (!Operation.IsCompleted)
            {
                //if operation is not completed, refresh it and check again
                Operation.Refresh();
            }

            if (Operation.IsCompleted)
            {
                //operation is completed, refresh this object
                HttpUrl url = new HttpUrl("/+LF/volcksum");
                url.InsertQuery("opid", Operation.Id);
                // Reports are fetched by operation id, not volume id, so the report matches the
                // operation's run.
                SendRequest(url, Operation.session);
                return true;
            }
            return false;
        }

        //////////// methods used with server request

        private void GetLongOperation(HttpUrl url, Session session)
        {
            //set up http request
            using (HttpRequest request = session.CreateRequest(url))
            {
                //send request, receive response
                using (HttpResponse httpResponse = session.SendRequest(request))
                {
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }

                    //parse response
                    XmlReader reader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
                    LongOperationInfo lopInfo = new LongOperationInfo(reader);
                    lopInfo.CheckStatus();

                    //hang onto long operation
                    Operation = new LongOperation(lopInfo.Id, session);
                }
            }
        }

        internal void SendRequest(HttpUrl url, Session session)
        {
            // create a request and seed with input parameters 
            using (HttpRequest request = session.CreateRequest(url))
            {
                //get response and parse
                using (HttpResponse httpResponse = session.SendRequest(request))
                {
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }

                    //parse report
                    XmlReader reader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
                    FromXml(reader);
                    reader.Close();
                }
            }
        }

        #region xml parsing code (non-recursive)

        private void FromXml(XmlReader reader)
        {
            if (!reader.ReadToFollowing("volcksumreport", "http://obnevio.com/namespaces/cr/"))
            {
                //not in a volume checksum report
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            props.Clear();
            Array.Clear(results, 0, results.Length);
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    // Each child element in the namespace becomes one property. Dictionary.Add
                    // throws on a repeated element name within one response.
                    props.Add(reader.LocalName, reader.IsEmptyElement ? "" : reader.ReadString());
                }
            }
        }

        private string GetString(string propName)
        {
            string val;
            // An absent property reads as an empty string, which ParseIds turns into an empty
            // array.
            return props.TryGetValue(propName, out val) ? val : "";
        }

        private int GetInt(string propName)
        {
            string val;
            // An absent count reads as 0. A present but non-numeric value throws FormatException.
            return props.TryGetValue(propName, out val) ? int.Parse(val, CultureInfo.InvariantCulture) : 0;
        }

        #endregion
    }
}
