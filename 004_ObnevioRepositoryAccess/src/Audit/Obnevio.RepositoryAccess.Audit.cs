/*
 * Builds one audit event in memory and reports it to the server as an XML POST to the auditreason
 * endpoint, with the audit reason id as a query value. Callers set the entry, version, page range,
 * format, watermark and comment through validating setters. They then call ReportAuditEvent with
 * no argument, which sends the fields as they stand, or with an entry, document version or volume
 * object, which fills the target from that object first. Volume events use a shorter body with an
 * id element instead of tocid. Any status other than 200 becomes an exception from
 * ProtocolUtil.DecodeError.
 */
namespace Obnevio.RepositoryAccess.Audit {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Security.Principal;
    using System.Xml;
    using System.Xml.Serialization;
    using Obnevio.RepositoryAccess;
    using Obnevio.HttpClient;
    
    [Serializable]
    public sealed class AuditEvent {
        
        /// <summary>
        /// Not serialized, so a deserialized instance carries no session; every report uses this
        /// field both to build and to send its request.
        /// </summary>
        [NonSerialized]
        private Session session;
        
        private AuditEventType type;
        
        private int entry;
        
        private int auditReasonId;
        
        private int version;
        
        private PageRange range;
        
        private string format;
        
        private string watermark;
        
        private string comment;
        
        public AuditEventType EventType {
            get {
                return this.type;
            }
        }
        
        public PageRange PageRange {
            get {
                return this.range;
            }
            set {
                if ((value == null)) {
                    throw new System.ArgumentNullException("value");
                }
                if ((value != this.range)) {
                    this.range = value;
                }
            }
        }
        
        /// <summary>
        /// Ids below 1 are rejected, so a set entry is never 0; 0 stays the marker that makes
        /// ReportAuditEvent refuse to run.
        /// </summary>
        public int EntryId {
            get {
                return this.entry;
            }
            set {
                if ((value < 1)) {
                    throw new System.ArgumentOutOfRangeException("value");
                }
                this.entry = value;
            }
        }
        
        /// <summary>
        /// Zero is allowed and means no version: the report writes the version element only when
        /// this is greater than 0.
        /// </summary>
        public int Version {
            get {
                return this.version;
            }
            set {
                if ((value < 0)) {
                    throw new System.ArgumentOutOfRangeException("value");
                }
                this.version = value;
            }
        }
        
        public string Comment {
            get {
                return this.comment;
            }
            set {
                if ((value == null)) {
                    throw new System.ArgumentNullException("value");
                }
                this.comment = value;
            }
        }
        
        public int AuditReasonId {
            get {
                return this.auditReasonId;
            }
            set {
                if ((value < 0)) {
                    throw new System.ArgumentOutOfRangeException("value");
                }
                this.auditReasonId = value;
            }
        }
        
        /// <summary>
        /// The getter returns an empty string while no format is set, but the report reads the
        /// field directly and writes the type element only for a non-empty value.
        /// </summary>
        public string Format {
            get {
                return (this.format ?? "");
            }
            set {
                if ((value == null)) {
                    throw new System.ArgumentNullException("value");
                }
                if ((value != this.format)) {
                    this.format = value;
                }
            }
        }
        
        /// <summary>
        /// As with Format the getter hides null as an empty string, but an explicitly set empty
        /// watermark is still sent as an empty export-watermark element, because the report tests
        /// this field only for null.
        /// </summary>
        public string Watermark {
            get {
                return (this.watermark ?? "");
            }
            set {
                if ((value == null)) {
                    throw new System.ArgumentNullException("value");
                }
                if ((value != this.watermark)) {
                    this.watermark = value;
                }
            }
        }
        
        public AuditEvent(AuditEventType type, Session session) {
            if ((session == null)) {
                throw new System.ArgumentNullException("session");
            }
            this.type = type;
            this.session = session;
        }
        
        /// <summary>
        /// Writes the body in a fixed order: commenttext if a comment is set, then tocid and
        /// aetype, then pagerange, export-watermark, type and version only when set. For example,
        /// entry 42 with version 2 and nothing else set sends tocid 42, the event type's numeric
        /// value as aetype, and version 2. Numbers use the invariant culture so the text does not
        /// vary with the local culture.
        /// </summary>
        public void ReportAuditEvent() {
            if ((this.entry == 0)) {
                throw new System.InvalidOperationException("The entry must be specified.");
            }
            using (HttpRequest req = this.session.CreateRequest(this.GetUri())) {
                req.Method = "POST";
                req.ContentType = "application/xml; charset=\"" + "utf-8" + "\"";
                XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
                writer.WriteStartElement("LF", "auditreason", "http://obnevio.com/namespaces/cr/");
                writer.WriteAttributeString("xmlns", "D", null, "DAV:");
                if ((this.comment != null)) {
                    writer.WriteElementString("commenttext", "http://obnevio.com/namespaces/cr/", this.comment);
                }
                writer.WriteElementString("tocid", "http://obnevio.com/namespaces/cr/", this.entry.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("aetype", "http://obnevio.com/namespaces/cr/", ((int)(this.EventType)).ToString(CultureInfo.InvariantCulture));
                if ((this.range != null)) {
                    writer.WriteElementString("pagerange", "http://obnevio.com/namespaces/cr/", this.range.ToString());
                }
                if ((this.watermark != null)) {
                    writer.WriteElementString("export-watermark", "http://obnevio.com/namespaces/cr/", this.watermark);
                }
                if ((string.IsNullOrEmpty(this.format) == false)) {
                    writer.WriteElementString("type", "http://obnevio.com/namespaces/cr/", this.format);
                }
                if ((this.version > 0)) {
                    writer.WriteElementString("version", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(this.version));
                }
                writer.WriteEndElement();
                // Closing the writer flushes the whole body into the request stream; it has to
                // come before SendRequest so the request carries the complete document.
                writer.Close();
                using (HttpResponse resp = this.session.SendRequest(req)) {
                    if (((int)(resp.StatusCode) != 200)) {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }
        
        /// <summary>
        /// Chooses the target from the runtime type of obj. Null reports the current fields
        /// unchanged. An EntryInfo sets its id and resets Version to 0 so no version is sent, and a
        /// DocumentVersion sets both entry and version. A VolumeInfo takes the volume path and
        /// ignores the entry fields. The EntryId setter throws for an id below 1, and any other
        /// type raises NotSupportedException. The changed EntryId and Version remain on this
        /// instance afterwards.
        /// </summary>
        public void ReportAuditEvent(object obj) {
            if ((obj == null)) {
                this.ReportAuditEvent();
                return;
            }
            if ((obj is EntryInfo)) {
                EntryInfo info = ((EntryInfo)(obj));
                this.EntryId = info.Id;
                this.Version = 0;
                this.ReportAuditEvent();
                return;
            }
            if ((obj is DocumentVersion)) {
                DocumentVersion vi = ((DocumentVersion)(obj));
                this.EntryId = vi.EntryId;
                this.Version = vi.Version;
                this.ReportAuditEvent();
                return;
            }
            if ((obj is VolumeInfo)) {
                this.ReportVolumeAuditEvent(((VolumeInfo)(obj)));
                return;
            }
            throw new System.NotSupportedException("Supported types: EntryInfo, DocumentVersion and VolumeInfo.");
        }
        
        /// <summary>
        /// A volume report carries only the comment, the volume id and the event type; entry,
        /// version, page range, watermark and format are not sent.
        /// </summary>
        private void ReportVolumeAuditEvent(VolumeInfo vol) {
            using (HttpRequest req = this.session.CreateRequest(this.GetUri())) {
                req.Method = "POST";
                req.ContentType = "application/xml; charset=\"" + "utf-8" + "\"";
                XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
                writer.WriteStartElement("LF", "auditreason", "http://obnevio.com/namespaces/cr/");
                writer.WriteAttributeString("xmlns", "D", null, "DAV:");
                if ((this.comment != null)) {
                    writer.WriteElementString("commenttext", "http://obnevio.com/namespaces/cr/", this.comment);
                }
                writer.WriteElementString("id", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(vol.Id));
                writer.WriteElementString("aetype", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(((int)(this.EventType))));
                writer.WriteEndElement();
                writer.Close();
                using (HttpResponse resp = this.session.SendRequest(req)) {
                    if (((int)(resp.StatusCode) != 200)) {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }
        
        /// <summary>
        /// The id query always carries auditReasonId, including its default of 0 when no reason id
        /// was set.
        /// </summary>
        private HttpUrl GetUri() {
            HttpUrl res = new HttpUrl("/+LF/auditreason");
            res.InsertQuery("id", this.auditReasonId);
            return res;
        }
    }
}
