/*
 * Represents an audit reason stored on the server and holds local edits until Save sends them.
 * Edits are recorded as bits in setProps and marked pending on the base object. Save then deletes
 * the reason, creates it with a PUT carrying event type and text, or updates only the text, and
 * clears the bits afterwards. Refresh loads a fresh copy into a temporary instance and merges it,
 * optionally keeping unsaved text. The URI selects the reason by id when one is known and by the
 * trustee's security identifier otherwise.
 */
namespace Obnevio.RepositoryAccess.Audit {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Security.Principal;
    using System.Xml;
    using System.Xml.Serialization;
    using Obnevio.RepositoryAccess;
    using Obnevio.HttpClient;
    
    [Serializable]
    public sealed class AuditReason : ObnevioObject {
        
        private int id;
        
        private string text;
        
        private AuditEventType type;
        
        /// <summary>
        /// acctRef and setProps are not serialized, so a deserialized instance has no trustee and
        /// reports no pending modifications.
        /// </summary>
        [NonSerialized]
        private SecurityIdentifier acctRef;
        
        [NonSerialized]
        private AuditReasonProperties setProps;
        
        public int Id {
            get {
                return this.id;
            }
            private set {
                this.id = value;
            }
        }
        
        public System.Security.Principal.SecurityIdentifier Trustee {
            get {
                return this.acctRef;
            }
        }
        
        public string ReasonText {
            get {
                return this.text;
            }
            set {
                if ((value == null)) {
                    throw new System.ArgumentNullException("value");
                }
                // Assigning the same text again leaves the flags and pending state unchanged; only
                // a real change marks ReasonText for the next Save.
                if ((value != this.text)) {
                    this.text = value;
                    this.NoteModification(AuditReasonProperties.ReasonText);
                }
            }
        }
        
        public AuditEventType AuditEventType {
            get {
                return this.type;
            }
        }
        
        /// <summary>
        /// True while any flag is set, including the Trustee and AuditEventType flags set by the
        /// creating constructors, so a freshly built reason counts as modified before any edit.
        /// </summary>
        public override bool IsModified {
            get {
                return (this.setProps != 0);
            }
        }
        
        /// <summary>
        /// A reason is new until the server has assigned an id; Save resets Id to 0 after a delete,
        /// so a deleted instance reads as new again.
        /// </summary>
        public override bool IsNew {
            get {
                return (this.Id == 0);
            }
        }
        
        public AuditReason(AccountReference account, AuditEventType eventType, Session session) : 
                base(session) {
            if ((account == null)) {
                throw new System.ArgumentNullException("account");
            }
            if ((session == null)) {
                throw new System.ArgumentNullException("session");
            }
            this.acctRef = account.ToSecurityIdentifier();
            this.type = eventType;
            this.setProps = (AuditReasonProperties.Trustee | AuditReasonProperties.AuditEventType);
        }
        
        public AuditReason(System.Security.Principal.IdentityReference account, AuditEventType eventType, Session session) : 
                base(session) {
            if ((account == null)) {
                throw new System.ArgumentNullException("account");
            }
            if ((session == null)) {
                throw new System.ArgumentNullException("session");
            }
            // The identity is translated to a SecurityIdentifier at construction, so an account
            // that cannot be mapped fails here with IdentityNotMappedException.
            this.acctRef = ((SecurityIdentifier)(account.Translate(typeof(SecurityIdentifier))));
            this.type = eventType;
            this.setProps = (AuditReasonProperties.Trustee | AuditReasonProperties.AuditEventType);
        }
        
        public AuditReason(AuditEventType eventType, Session session) : 
                base(session) {
            if ((session == null)) {
                throw new System.ArgumentNullException("session");
            }
            this.type = eventType;
            // Uses the session's own user as the trustee.
            this.acctRef = session.UserIdentity;
            this.setProps = (AuditReasonProperties.Trustee | AuditReasonProperties.AuditEventType);
        }
        
        /// <summary>
        /// Refers to an existing reason by id only; no data is loaded and no flags are set until
        /// Refresh fetches the server copy.
        /// </summary>
        public AuditReason(int auditReasonId, Session session) : 
                base(session) {
            if ((auditReasonId < 1)) {
                throw new System.ArgumentOutOfRangeException("auditReasonId");
            }
            this.Id = auditReasonId;
        }
        
        /// <summary>
        /// Leaves Id at 0 and sets only the trustee, so GetUri addresses the reason through the sid
        /// query instead of an id.
        /// </summary>
        internal AuditReason(System.Security.Principal.SecurityIdentifier acct, Session session) : 
                base(session) {
            this.acctRef = acct;
        }
        
        /// <summary>
        /// Only marks the reason for deletion; the DELETE request is sent by the next Save. A
        /// reason without a server id cannot be marked.
        /// </summary>
        public void Delete() {
            if (this.IsNew) {
                throw new System.InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
            }
            this.WillDelete = true;
        }
        
        /// <summary>
        /// Fetches a fresh copy through a temporary instance and merges it in. With keepChanges
        /// false, the deletion mark and all flags are cleared first, so the text check below always
        /// passes and the server text replaces the local one. With keepChanges true, a locally
        /// changed text survives, for example setting ReasonText to x and then calling
        /// Refresh(true) keeps x and IsModified stays true. Trustee and event type are always taken
        /// from the server, and pending state is cleared only when nothing is left to save.
        /// </summary>
        public override void Refresh(bool keepChanges) {
            if (this.IsNew) {
                throw new System.InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
            }
            if ((this.IsConnected == false)) {
                throw new NoConnectionException();
            }
            AuditReason temp = new AuditReason(this.Id, this.Session);
            temp.GetFromServer();
            if ((keepChanges == false)) {
                this.WillDelete = false;
                this.setProps = 0;
            }
            if ((this.IsPropertyModified(AuditReasonProperties.ReasonText) == false)) {
                this.text = temp.text;
            }
            this.acctRef = temp.acctRef;
            this.type = temp.type;
            if (((this.WillDelete == false) 
                        && (this.setProps == 0))) {
                this.ClearPending();
            }
        }
        
        /// <summary>
        /// Deletion takes precedence over any edits. An existing, unmodified reason returns early
        /// without contacting the server or clearing pending state. Otherwise the flags are cleared
        /// only after the server accepted the PUT, so a failed request leaves them in place.
        /// </summary>
        public override void Save() {
            if ((this.IsConnected == false)) {
                throw new NoConnectionException();
            }
            if (this.WillDelete) {
                this.DeleteFromServer();
                this.Id = 0;
            }
            else {
                if (((this.IsNew == false) 
                            && (this.IsModified == false))) {
                    return;
                }
                this.SaveToServer();
                this.setProps = 0;
            }
            this.ClearPending();
        }
        
        private void SaveToServer() {
            using (HttpRequest req = this.Session.CreateRequest(this.GetUri())) {
                // The Overwrite header added below is F when creating and T when updating, read
                // from IsNew before the request is sent.
                req.Method = "PUT";
                req.ContentType = "application/xml; charset=\"" + "utf-8" + "\"";
                ((IDictionary<string, object>)(req.Headers)).Add("Overwrite", (this.IsNew ? "F" : "T"));
                XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
                writer.WriteStartElement("LF", "auditreason", "http://obnevio.com/namespaces/cr/");
                // The event type is sent only when creating; the text is sent when creating or
                // after it changed.
                if (this.IsNew) {
                    writer.WriteStartElement("aetype", "http://obnevio.com/namespaces/cr/");
                    writer.WriteString(((int)(this.AuditEventType)).ToString("d", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                }
                if ((this.IsNew 
                            || this.IsPropertyModified(AuditReasonProperties.ReasonText))) {
                    writer.WriteStartElement("reasontext", "http://obnevio.com/namespaces/cr/");
                    writer.WriteString(this.text);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.Close();
                using (HttpResponse resp = this.Session.SendRequest(req)) {
                    // Both 200 and 201 count as success.
                    if (((int)(resp.StatusCode) < 200) 
                                || ((int)(resp.StatusCode) > 201)) {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                    // Still true here because Id is set only by FromXml below; the creation
                    // response is parsed to learn the id the server assigned.
                    if (this.IsNew) {
                        XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());
                        if ((reader.ReadToFollowing("auditreason", "http://obnevio.com/namespaces/cr/") == false)) {
                            throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                        }
                        this.FromXml(reader);
                        reader.Close();
                    }
                }
            }
        }
        
        private void GetFromServer() {
            using (HttpRequest req = this.Session.CreateRequest(this.GetUri())) {
                req.Method = "GET";
                using (HttpResponse resp = this.Session.SendRequest(req)) {
                    if (((int)(resp.StatusCode) < 200) 
                                || ((int)(resp.StatusCode) > 201)) {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                    XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());
                    if ((reader.ReadToFollowing("auditreason", "http://obnevio.com/namespaces/cr/") == false)) {
                        throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                    }
                    this.FromXml(reader);
                }
            }
        }
        
        private void DeleteFromServer() {
            using (HttpRequest req = this.Session.CreateRequest(this.GetUri())) {
                req.Method = "DELETE";
                using (HttpResponse resp = this.Session.SendRequest(req)) {
                    if (((int)(resp.StatusCode) != 200)) {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }
        
        private void NoteModification(AuditReasonProperties property) {
            this.setProps = (this.setProps | property);
            this.SetPending();
        }
        
        private bool IsPropertyModified(AuditReasonProperties property) {
            return ((this.setProps & property) != 0);
        }
        
        /// <summary>
        /// Expects the reader on an auditreason start element. The id attribute is read first, then
        /// child nodes are consumed until that element's end tag in this namespace. Children sid,
        /// aetype and either reasontext or text fill the fields. End tags of other elements in the
        /// namespace are skipped, and elements from other namespaces are ignored.
        /// </summary>
        internal void FromXml(XmlReader reader) {
            this.Id = XmlConvert.ToInt32(reader.GetAttribute("id"));
            while (reader.Read()) {
                if (((reader.NodeType == XmlNodeType.EndElement) 
                            && (reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"))) {
                    if ((reader.LocalName == "auditreason")) {
                        break;
                    }
                    continue;
                }
                if (((reader.NodeType == XmlNodeType.Element) 
                            && (reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"))) {
                    if ((reader.LocalName == "sid")) {
                        this.acctRef = new SecurityIdentifier(reader.ReadString());
                    }
                    else {
                        if ((reader.LocalName == "aetype")) {
                            this.type = ((AuditEventType)(XmlConvert.ToInt32(reader.ReadString())));
                        }
                        else {
                            if (((reader.LocalName == "reasontext") 
                                        || (reader.LocalName == "text"))) {
                                this.text = reader.ReadString();
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Picks the address in order: id when positive, else sid from the trustee, else
        /// InvalidOperationException. For example, Id 7 yields an id query of 7 whatever the
        /// trustee, while Id 0 with a trustee yields a sid query holding the SID's string form.
        /// </summary>
        internal HttpUrl GetUri() {
            HttpUrl res = new HttpUrl("/+LF/auditreason");
            if ((this.Id > 0)) {
                res.InsertQuery("id", this.Id);
            }
            else {
                if ((this.acctRef != null)) {
                    res.InsertQuery("sid", this.acctRef.Value);
                }
                else {
                    throw new System.InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
                }
            }
            return res;
        }
        
        /// <summary>
        /// Bit flags kept in setProps: AllWritable combines ReasonText, Trustee and AuditEventType
        /// (2 + 4 + 8 = 14), and All adds Id for 15.
        /// </summary>
        [Flags()]
        private enum AuditReasonProperties {
            
            Id = 1,
            
            ReasonText = 2,
            
            Trustee = 4,
            
            AuditEventType = 8,
            
            AllWritable = 14,
            
            All = 15,
        }
    }
}
