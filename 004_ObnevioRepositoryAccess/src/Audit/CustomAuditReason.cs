/*
 * Client-side model of one custom audit reason record on the server, holding its id and event name
 * and keeping them in step with the server over HTTP using XML bodies. Changing the name records a
 * flag in a bit mask and marks the object pending. Save then either sends a PUT, which creates the
 * record when Id is 0 and updates it otherwise, or sends a DELETE if Delete was called first, and
 * afterwards clears the pending state. Refresh loads a fresh copy through a second instance and
 * merges it in, keeping locally changed fields when asked to. Every server call goes to a URI
 * built from the current Id.
 */
using System;
using Obnevio.HttpClient;
using System.Xml;

namespace Obnevio.RepositoryAccess.Audit
{
    /// <summary>
    /// Represents a custom audit reason.
    /// </summary>
    public sealed class CustomAuditReason : ObnevioObject
    {
        /// <summary>
        /// Bit mask of CustomAuditReasonProperties values for properties changed locally since the
        /// last save or refresh. IsModified is true exactly when this is non-zero.
        /// </summary>
        [NonSerialized]
        private CustomAuditReasonProperties setProps;

        /// <summary>
        /// Gets the Id of the custom audit reason.
        /// </summary>
        public int Id { get; private set; }

        /// <summary>
        /// Starts as an empty string. FromXml writes this field directly, so names read from the
        /// server skip the setter's validation and modification tracking.
        /// </summary>
        string eventName = "";
        /// <summary>
        /// Gets or sets the event name of the custom audit reason.
        /// </summary>
        public string EventName
        {
            get
            {
                return eventName;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException(Obnevio.RepositoryAccess.Properties.Resources.EIC_INVALID_NAME, "value");
                }
                // Assigning the current value again is a no-op, so it sets no flag and leaves
                // IsModified unchanged.
                if (value != eventName)
                {
                    eventName = value;
                    // Sets the Name bit (0x2) in setProps, which makes IsModified true and tells
                    // Refresh to keep this local name instead of the server's.
                    NoteModification(CustomAuditReasonProperties.Name);
                    SetPending();
                }
            }
        }

        /// <inheritdoc/>
        public override bool IsModified { get { return this.setProps != 0; } }

        /// <inheritdoc/>
        public override bool IsNew { get { return this.Id == 0; } }

        /// <summary>
        /// Constructs a new empty custom audit reason object with the specified session.
        /// </summary>
        /// <param name="session">The session to use for interacting with Obnevio Server.</param>
        public CustomAuditReason(Session session) : base(session) { }

        /// <summary>
        /// Constructs a custom audit reason object for an existing Obnevio custom audit reason with the specified custom audit reason id
        /// and session.
        /// </summary>
        /// <param name="customAuditReasonId">The id of the custom audit reason to represent.</param>
        /// <param name="session">The session to use for interacting with Obnevio Server.</param>
        public CustomAuditReason(int customAuditReasonId, Session session) : base(session)
        {
            this.Id = customAuditReasonId;
        }

        /// <summary>
        /// Marks the custom audit reason for deletion. To actually delete the custom audit reason, call <see cref="Save"/>.
        /// </summary>
        public void Delete()
        {
            if (this.IsNew)
            {
                throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            // Only marks the object; nothing is sent until Save, which checks WillDelete before
            // anything else.
            this.WillDelete = true;
        }

        /// <inheritdoc/>
        public override void Refresh(bool keepChanges)
        {
            if (this.IsNew)
            {
                throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            if (!this.IsConnected)
            {
                throw new NoConnectionException();
            }

            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            //Create a new custom audit reason object to get a fresh copy of this custom audit reason's properties.
            CustomAuditReason ear = new CustomAuditReason(this.Id, this.Session);
            ear.GetFromServer();

            // Discarding changes clears the delete mark and every flag, so the server name is
            // taken unconditionally. For example, after a local rename to "X", Refresh(true) keeps
            // "X" and Refresh(false) restores the server's name.
            if (!keepChanges)
            {
                WillDelete = false;
                this.setProps = 0;
            }

            if (!IsPropertyModified(CustomAuditReasonProperties.Name))
                eventName = ear.eventName;

            this.Id = ear.Id;

            // The object stays pending if a delete mark or a kept edit remains.
            if (!this.WillDelete && this.setProps == 0)
            {
                ClearPending();
            }
        }

        /// <inheritdoc/>
        public override void Save()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            // A pending delete takes priority over any edits. After a successful delete, the Id is
            // set to 0, so IsNew becomes true.
            if (WillDelete)
            {
                DeleteFromServer();
                Id = 0; //Reset the id to reflect that it has been deleted
            }
            else if (IsNew || IsModified)
            {
                SaveToServer();
                // Flags are cleared only after SaveToServer returns, so a failed request leaves
                // the edits marked as modified.
                this.setProps = 0;
            }
            else
                return;

            ClearPending();
        }

        void DeleteFromServer()
        {
            using (HttpRequest request = this.Session.CreateRequest(GetUri()))
            {
                request.Method = "DELETE";
                using (HttpResponse response = this.Session.SendRequest(request))
                {
                    // Only 200 counts as success here; any other status is turned into an
                    // exception by ProtocolUtil.DecodeError.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        void GetFromServer()
        {
            using (HttpRequest request = this.Session.CreateRequest(GetUri()))
            {
                using (HttpResponse response = this.Session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // The reader is advanced to the first customauditreason element in the LF
                    // namespace. If there is none, the response is rejected as malformed before
                    // FromXml runs.
                    if (!reader.ReadToFollowing("customauditreason", XmlUtil.LfNamespace))
                        throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);

                    this.FromXml(reader);
                }

            }
        }

        void SaveToServer()
        {
            using (HttpRequest request = this.Session.CreateRequest(GetUri()))
            {
                request.Method = "PUT";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                // The body is <LF:customauditreason><LF:name>…</LF:name></LF:customauditreason>,
                // and it carries only the name.
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement("LF", "customauditreason", XmlUtil.LfNamespace);
                writer.WriteElementString("LF", "name", XmlUtil.LfNamespace, this.EventName);
                writer.WriteEndElement();
                writer.Close();

                using (HttpResponse response = this.Session.SendRequest(request))
                {
                    // A new record is accepted with either 201 Created or 200 OK.
                    if (response.StatusCode != System.Net.HttpStatusCode.Created && response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    // IsNew is tested before FromXml runs. Reading the response stores the id
                    // assigned by the server, which makes IsNew false from then on.
                    if (IsNew)
                    {
                        XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                        if (!reader.ReadToFollowing("customauditreason", XmlUtil.LfNamespace))
                            throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);

                        this.FromXml(reader);
                    }
                }
            }
        }

        internal void FromXml(XmlReader reader)
        {
            // Expects the reader to be on the customauditreason start element. A missing id
            // attribute gives 0, and a child id element read later overrides it.
            this.Id = XmlConvert.ToInt32(reader.GetAttribute("id") ?? "0");
            while (reader.Read())
            {
                // Stops at the matching end element, so content after this record is left unread.
                // Elements other than id and name are skipped.
                if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == XmlUtil.LfNamespace && reader.LocalName == "customauditreason")
                {
                    break;
                }

                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
                {
                    if (reader.LocalName == "id")
                    {
                        this.Id = XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "name")
                    {
                        eventName = reader.ReadString();
                    }
                }
            }
        }

        HttpUrl GetUri()
        {
            HttpUrl url = new HttpUrl("/+LF/customaudit");
            // Only a saved record gets an id query parameter. For example, Id 5 adds id=5, while
            // Id 0 targets the collection URI used for creation.
            if (Id > 0)
            {
                url.InsertQuery("id", Id);
            }
            return url;
        }

        private void NoteModification(CustomAuditReasonProperties property)
        {
            // OR-ing the bit keeps flags that are already set, so several changed properties
            // accumulate in the mask.
            this.setProps |= property;
            SetPending();
        }

        private bool IsPropertyModified(CustomAuditReasonProperties property)
        {
            return (this.setProps & property) != 0;
        }

        /// <summary>
        /// Flag values can be combined; All is Id | Name (0x1 | 0x2 = 0x3).
        /// </summary>
        [Flags]
        private enum CustomAuditReasonProperties
        {
            Id = 0x00000001,
            Name = 0x00000002,
            AllWritable = 0x00000002,
            All = 0x00000003
        }
    }
}
