using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Xml;

using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Linq;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Audit
{
    /// <summary>
    /// An event that is written to a custom audit reason log.
    /// </summary>
    /// <remarks>
    /// <h4>Remarks</h4>
    /// <para>
    /// Custom audit events allow you to create your own audit trail. You can record when specific entry, field, page, template, or
    /// volume (and their properties) are used.
    /// </para>
    /// <para>
    /// Note that in order to report a custom audit event, logging must be enabled for the specified
    /// <see cref="Audit.CustomAuditReason"/> that is specified to write custom audit events. This can be enabled either through
    /// the server administration console, or via the
    /// <see cref="Audit.CustomAuditReason.IsLoggingEnabled"/> method.
    /// </para>
    /// <para>
    /// When constructing a CustomAuditEvent, specify the <see cref="Audit.CustomAuditReason"/> under which the event should be logged.
    /// A Session instance is required to when reporting the audit event.
    /// </para>
    /// <para>
    /// Clients use the <see cref="System.Collections.Generic.IDictionary{TKey,TValue}"/> interface to add information about the event
    /// to be reported. The example below demonstrates how to use the <see cref="System.Collections.Generic.IDictionary{TKey,TValue}"/> interface
    /// to customize information to add information about users who open an entry and send that data to the custom audit event log.
    /// </para>
    ///		Example:
    ///		<code lang="C#">
    /// // check if reason exists already 
    ///        if (!Obnevio.RepositoryAccess.Audit.CustomAuditReason.ContainsName("TestCustomAuditReason", session))   {
    ///           // not exist, create a new one and set properties that you want
    ///           customAuditReason = new CustomAuditReason("TestCustomAuditReason");
    ///           customAuditReason.IsLoggingEnabled = true;
    ///           customAuditReason.AuditReasonGroup = AuditReasonGroup.CustomAuditEvents;
    ///           customAuditReason.Save();
    ///        } else
    ///            // exist already, use it
    ///            customAuditReason = new Obnevio.RepositoryAccess.Audit.CustomAuditReason("TestCustomAuditReason", session);
    ///
    ///        // create a custom audit event and send the event 
    ///        CustomAuditEvent customEvent = new Obnevio.RepositoryAccess.Audit.CustomAuditEvent(customAuditReason, session);
    ///        // no predefined properties for custom auditing, every property is defined by you (creator)
    ///        // so you can customize your own properties as below for users who open entry
    ///        customEvent.Add("EntryId", entry.Id);  // as key-value
    ///        customEvent.Add("OpenDate", DateTime.Now);
    ///        customEvent.ReportAuditEvent();
    ///		</code>
    /// </remarks>
    /// <seealso cref="Audit.Audit"/>
    /// <seealso cref="Audit.CustomAuditReason"/>
    /// <seealso cref="System.Collections.Generic.IDictionary{TKey,TValue}"/>
    public sealed class CustomAuditEvent : IDictionary<string, object>
    {
        #region Private class members

        /// <summary>
        /// Keys longer than this are rejected by Add and the indexer setter with
        /// ArgumentOutOfRangeException. The bound counts UTF-16 chars, not bytes, so a 256-char key
        /// is accepted.
        /// </summary>
        private const int MAX_CUSTOM_AUDIT_PROP_NAME_LEN = 256;

        // System property values are fetched by audit API; can't be set directly
        private static readonly Dictionary<string, object> customAuditSystemProps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
            { "LF_ANN_ITEM_ID", null },
            { "LF_ANN_COMMENT", null },
            { "LF_ANN_TYPE", null },
            { "LF_ANN_PAGE_NUM", null },
            { "LF_ANN_ENTRY_TOCID", null },
            { "LF_ANN_ENTRY_NAME", null },
            { "LF_ANN_ENTRY_UUID", null },
            { "LF_ANN_ENTRY_VERSION", null },
            { "LF_ENTRY_TOCID", null },
            { "LF_ENTRY_NAME", null },
            { "LF_ENTRY_UUID", null },
            { "LF_FIELD_ID", null },
            { "LF_FIELD_NAME", null },
            { "LF_FIELD_TYPE", null },
            { "LF_FIELD_IS_MULTIVALUED", null },
            { "LF_PAGE_ID", null },
            { "LF_PAGE_NUM", null},
            { "LF_PAGE_ENTRY_TOCID", null },
            { "LF_PAGE_ENTRY_UUID", null},
            { "LF_PAGE_ENTRY_NAME", null},
            { "LF_PAGE_ENTRY_VERSION", null },
            { "LF_TEMPLATE_ID", null },
            { "LF_TEMPLATE_NAME", null },
            { "LF_TRUSTEE_ID", null },
            { "LF_TRUSTEE_NAME", null},
            { "LF_TRUSTEE_SID", null },
            { "LF_VOLUME_ID", null },
            { "LF_VOLUME_NAME", null },
            { "LF_VOLUME_FIXED_PATH", null },
            { "LF_VOLUME_REMOVABLE_PATH", null }
        };

        /// <summary>
        /// Wraps the inner dictionary enumerator and hands out freshly built pairs. Callers see the
        /// same key and value references, but never the source enumerator itself.
        /// </summary>
        class Enumerator : IEnumerator<KeyValuePair<string, object>>
        {
            public Enumerator(IEnumerator<KeyValuePair<string, object>> source)
            {
                e = source;
            }
            private IEnumerator<KeyValuePair<string, object>> e;
            /// <summary>
            /// Holds a (null, null) pair after the end of the sequence or after Reset. Before the
            /// first MoveNext it holds the default pair, which also has a null key and value.
            /// </summary>
            private KeyValuePair<string, object> currentSource;
            public KeyValuePair<string, object> Current
            {
                get
                {
                    return new KeyValuePair<string, object>(currentSource.Key, currentSource.Value);
                }
            }

            /// <summary>
            /// Nothing is owned here. The wrapped dictionary enumerator is not disposed, and it
            /// needs no cleanup.
            /// </summary>
            public void Dispose()
            {
            }

            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }

            public bool MoveNext()
            {
                bool moved = e.MoveNext();
                // Reads the source Current only when MoveNext succeeded. Past the end, the source
                // Current is not meaningful, so an empty pair is cached instead.
                currentSource = moved ? e.Current : new KeyValuePair<string, object>(null, null);
                return moved;
            }

            public void Reset()
            {
                // Resets the source first, then clears the cached pair, so Current matches the
                // pre-start state again.
                e.Reset();
                currentSource = new KeyValuePair<string, object>(null, null);
            }
        }
        #endregion

        #region Private class members

        private Session session;
        private CustomAuditReason reason;
        /// <summary>
        /// Ordinal, case-insensitive keys keep this store consistent with the system-name table.
        /// "EntryId" and "ENTRYID" therefore count as one property. Initial capacity 16 is only a
        /// sizing hint.
        /// </summary>
        private Dictionary<string, object> propsDict = new Dictionary<string, object>(16, StringComparer.OrdinalIgnoreCase);
        #endregion

        #region Public class members
        /// <summary>
        /// Returns the custom audit reason object that is logged.
        /// </summary>
        /// <returns>
        /// The custom audit reason object that is logged.
        /// </returns>
        public CustomAuditReason CustomAuditReason
        {
            get
            {
                return reason;
            }
            set
            {
                // Only the setter validates the reason. The constructor checks it only for null,
                // so an unsaved reason can still arrive that way.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                // A reason that has not been saved to the server yet is refused, because
                // ReportAuditEvent sends reason.Id in the request URL.
                if (value.IsNew)
                {
                    throw new ArgumentException("The CustomAuditReason object must reference to an exsiting one.");
                }

                if (this.reason != value)
                {
                    reason = value;
                }
            }
        }

        /// <summary>
        /// Gets an ICollection containing the keys of the current instance of the CustomAuditEvent.
        /// </summary>
        public ICollection<string> Keys
        {
            get { return propsDict.Keys; }
        }

        /// <summary>
        /// Gets an ICollection containing the values of the current instance of the CustomAuditEvent.
        /// </summary>
        public ICollection<object> Values
        {
            get { return propsDict.Values; }
        }

        /// <summary>
        /// Constructs a <see cref="Obnevio.RepositoryAccess.Audit.CustomAuditEvent"/> object.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="reason"/> is null.<br/>
        /// Thrown if <paramref name="session"/> is null.
        /// </exception>
        public CustomAuditEvent(CustomAuditReason reason, Session session)
        {
            if (reason == null)
            {
                throw new ArgumentNullException("reason");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // Both references are kept for the object's lifetime. The session is reused by
            // AddAnnotation and ReportAuditEvent for server calls.
            this.reason = reason;
            this.session = session;
        }

        /// <summary>
        /// Gets or sets the custom audit event information that is associated with the specified key.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="key"/> was not in the correct format.<br/>
        /// Thrown when attempting to retrieve a value but <paramref name="key"/> does not exist in the dictionary.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the length of <paramref name="key"/> is null or an empty string.
        /// Thrown if the length of <paramref name="key"/> is greater than 256 characters.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="value"/> is null.<br/>
        /// Thrown if <paramref name="key"/> is null.
        /// </exception>
        public object this[string key]
        {
            // Throws KeyNotFoundException for a missing key, and ArgumentNullException for a null
            // key, straight from the inner dictionary.
            get { return propsDict[key]; }
            set
            {
                // The key null check must come before any use of key.Length below, or a null key
                // would throw NullReferenceException instead of ArgumentException.
                if (key == null || !ProtocolUtil.IsDisplayable(key))
                {
                    throw new ArgumentException("Key is invalid.", "key");
                }
                if (key.Length < 1 || key.Length > MAX_CUSTOM_AUDIT_PROP_NAME_LEN)
                {
                    throw new ArgumentOutOfRangeException("key");
                }
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                // Unlike Add, the setter neither rejects system names nor checks for duplicates.
                // An existing key, including one set by an AddXxx helper, is simply replaced.
                propsDict[key] = value;
            }
        }
        #endregion

        #region Public methods
        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/Add[@name="Key_Value"]/*' />
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="value"/> is null.<br/>
        /// Thrown if <paramref name="key"/> is null.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the length of <paramref name="key"/> is null or an empty string.
        /// Thrown if the length of <paramref name="key"/> is greater than 256 characters.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="key"/> was not in the correct format.
        /// </exception>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if a value is already associated with <paramref name="key"/>.<br/>
        /// Thrown if <paramref name="key"/> is a system property that can't be set manually.
        /// </exception>
        /// <include file='CustomAuditEvent.xml' path='remarks/CustomAuditEventRemarks/Add_Remarks1/*' />
        /// <include file='CustomAuditEvent.xml' path='remarks/CustomAuditEventRemarks/Add_Remarks2/*' />
        /// <include file='CustomAuditEvent.xml' path='remarks/CustomAuditEventRemarks/Add_Remarks3/*' />
        /// <include file='CustomAuditEvent.xml' path='remarks/CustomAuditEventRemarks/Add_Example/*' />
        public void Add(string key, object value)
        {
            // Checks run in a fixed order: format, then length, then null value, then system name,
            // then duplicate. A caller therefore sees the first failing rule in that order.
            if (key == null || !ProtocolUtil.IsDisplayable(key))
            {
                throw new ArgumentException("Property name is invalid.", "key");
            }

            if (key.Length < 1 || key.Length > MAX_CUSTOM_AUDIT_PROP_NAME_LEN)
            {
                throw new ArgumentOutOfRangeException("key");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // System names are refused here even when not yet present. Those keys may only be
            // written by the dedicated AddXxx helpers.
            if (customAuditSystemProps.ContainsKey(key))
            {
                throw new InvalidOperationException("Property name can't be a system property name.");
            }

            // Duplicates are an error, not an overwrite. Use the indexer to replace a value.
            if (propsDict.ContainsKey(key))
            {
                throw new InvalidOperationException("Property is already set.");
            }

            propsDict[key] = value;
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/Remove[@name="key"]/*' />
        /// <returns><include file='CustomAuditEvent.xml' path='CustomAuditEvent/Remove[@name="key"]/returns/*' /></returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="key"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="key"/> is a system property that can't be manually removed.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown if <paramref name="key"/> does not exist in the dictionary.
        /// </exception>
        public bool Remove(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            // System keys cannot be removed one at a time, because that would break up a group
            // written together by an AddXxx helper. Clear is the only way to drop them.
            if (customAuditSystemProps.ContainsKey(key))
            {
                throw new ArgumentException("Key can't be a name of system property.", "key");
            }

            // A missing key throws instead of returning false. The false return of this overload
            // is therefore reached only if the inner Remove fails after the check.
            if (!propsDict.ContainsKey(key))
            {
                throw new InvalidOperationException("Key does not exist.");
            }

            return propsDict.Remove(key);
        }

        /// <summary>
        /// Removes all key-value pairs from this dictionary.
        /// </summary>
        public void Clear()
        {
            // Clears custom and system properties alike. Afterwards every AddXxx helper may be
            // called again.
            propsDict.Clear();
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/ReportAuditEvent/*' />
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="annot"/> is null.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown if this custom audit event already contains an annotation.
        /// </exception>
        public void AddAnnotation(AnnotationBase annot)
        {
            if (annot == null)
            {
                throw new ArgumentNullException("annot");
            }

            // Only the first key of the group is tested. It marks the whole annotation group as
            // present, so a second annotation cannot be mixed into the first.
            if (propsDict.ContainsKey("LF_ANN_ITEM_ID"))
            {
                throw new InvalidOperationException("Annotation is already set.");
            }

            propsDict["LF_ANN_ITEM_ID"] = annot.ItemId;
            // The annotation type is stored as a short, so it is written as a 2-byte integer in
            // the data bag.
            propsDict["LF_ANN_TYPE"] = (short)annot.AnnotationType;
            propsDict["LF_ANN_COMMENT"] = annot.Comment;
            propsDict["LF_ANN_ENTRY_TOCID"] = annot.EntryId;

            // This makes a server round trip before the remaining properties are added. If it
            // throws, the four annotation keys above are already stored, and a retry then hits the
            // "already set" check.
            PageInfo pageInfo = RepositoryAccess.Document.GetPageInfo(annot.EntryId, annot.PageId, session);
            propsDict["LF_ANN_PAGE_NUM"] = pageInfo.PageNumber;
            // Version 0 means the current document, which is identified by UUID and path. Any
            // other version is recorded by number only.
            if (annot.Version == 0)
            {
                DocumentInfo documentInfo = RepositoryAccess.Document.GetDocumentInfo(annot.EntryId, annot.Session);
                propsDict["LF_ANN_ENTRY_UUID"] = documentInfo.Uuid.ToString();
                propsDict["LF_ANN_ENTRY_NAME"] = documentInfo.Path;
            }
            else
            {
                propsDict["LF_ANN_ENTRY_VERSION"] = annot.Version;
            }
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/ReportAuditEvent/*' />
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="entry"/> is null.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown if this custom audit event already contains an entry.
        /// </exception>
        public void AddEntry(EntryInfo entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            // The whole entry group is guarded by its first key, so one entry at most per event.
            if (propsDict.ContainsKey("LF_ENTRY_TOCID"))
            {
                throw new InvalidOperationException("EntryInfo is already set.");
            }

            propsDict["LF_ENTRY_TOCID"] = entry.Id;
            // The UUID is stored as its string form, so it is serialized as a string value and not
            // as a GUID.
            propsDict["LF_ENTRY_UUID"] = entry.Uuid.ToString();
            propsDict["LF_ENTRY_NAME"] = entry.Path;
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/ReportAuditEvent/*' />
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="field"/> is null.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown if this custom audit event already contains a field.
        /// </exception>
        public void AddField(FieldInfo field)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field");
            }
            // The field group is guarded by LF_FIELD_ID, so only one field per event.
            if (propsDict.ContainsKey("LF_FIELD_ID"))
            {
                throw new InvalidOperationException();
            }
            propsDict["LF_FIELD_ID"] = field.Id;
            propsDict["LF_FIELD_NAME"] = field.Name;

            // The field type is recorded as text produced by Field.TypeToString, not as the
            // numeric enum value.
            string stype = Field.TypeToString(field.FieldType);
            propsDict["LF_FIELD_TYPE"] = stype;
            propsDict["LF_FIELD_IS_MULTIVALUED"] = field.IsMultiValue;
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/ReportAuditEvent/*' />
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="page"/> is null.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown if this custom audit event already contains a page.
        /// </exception>
        public void AddPage(PageInfo page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }
            // The page group is guarded by LF_PAGE_ID, so only one page per event.
            if (propsDict.ContainsKey("LF_PAGE_ID"))
            {
                throw new InvalidOperationException(Resources.EIC_CUSTOM_AUDIT_PROP_ALREADY_SET);
            }

            propsDict["LF_PAGE_ID"] = page.PageId;
            propsDict["LF_PAGE_NUM"] = page.PageNumber;
            propsDict["LF_PAGE_ENTRY_TOCID"] = page.EntryId;
            // A positive version is recorded by number. Otherwise the page's document is looked up
            // on the server for its UUID and path, which costs one extra request.
            if (page.Version > 0)
            {
                propsDict["LF_PAGE_ENTRY_VERSION"] = page.Version;
            }
            else
            {
                DocumentInfo documentInfo = RepositoryAccess.Document.GetDocumentInfo(page.EntryId, page.Session);
                propsDict["LF_PAGE_ENTRY_UUID"] = documentInfo.Uuid.ToString();
                propsDict["LF_PAGE_ENTRY_NAME"] = documentInfo.Path;
            }
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/ReportAuditEvent/*' />
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="template"/> is null.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown if this custom audit event already contains a template.
        /// </exception>
        public void AddTemplate(TemplateInfo template)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            // The template group is guarded by LF_TEMPLATE_ID, so only one template per event.
            if (propsDict.ContainsKey("LF_TEMPLATE_ID"))
            {
                throw new InvalidOperationException("Template is already set.");
            }

            propsDict["LF_TEMPLATE_ID"] = template.Id;
            propsDict["LF_TEMPLATE_NAME"] = template.Name;
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/ReportAuditEvent/*' />
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="trustee"/> is null.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown if this custom audit event already contains an trustee.
        /// </exception>
        public void AddTrustee(AccountInfo trustee)
        {
            if (trustee == null)
            {
                throw new ArgumentNullException("trustee");
            }

            // The trustee group is guarded by LF_TRUSTEE_ID, so only one trustee per event.
            if (propsDict.ContainsKey("LF_TRUSTEE_ID"))
            {
                throw new InvalidOperationException("Trustee is already set.");
            }

            propsDict["LF_TRUSTEE_ID"] = trustee.Id;
            propsDict["LF_TRUSTEE_NAME"] = trustee.Name;
            // Only the SID's string value is stored, not the SecurityIdentifier object.
            propsDict["LF_TRUSTEE_SID"] = trustee.Sid.Value;
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/ReportAuditEvent/*' />
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="volume"/> is null.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown if this custom audit event already contains an volume.
        /// </exception>
        public void AddVolume(VolumeInfo volume)
        {
            if (volume == null)
            {
                throw new ArgumentNullException("volume");
            }

            // The volume group is guarded by LF_VOLUME_ID, so only one volume per event.
            if (propsDict.ContainsKey("LF_VOLUME_ID"))
            {
                throw new InvalidOperationException("Volume is already set.");
            }

            propsDict["LF_VOLUME_ID"] = volume.Id;
            propsDict["LF_VOLUME_NAME"] = volume.Name;
            propsDict["LF_VOLUME_FIXED_PATH"] = volume.FixedPath;
            propsDict["LF_VOLUME_REMOVABLE_PATH"] = volume.RemovablePath;
        }

        /// <summary>
        /// Determines whether the dictionary contains the specified key.
        /// </summary>
        /// <param name="key">The key to locate in the dictionary.</param>
        /// <returns>true if the dictionary contains an element with the specified key; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="key"/> is null.
        /// </exception>
        public bool ContainsKey(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            return propsDict.ContainsKey(key);
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/TryGetValue[@name="key_value"]/*' />
        /// <param name="value">When the method returns, contains the value associated with the specified key, if the key is found; otherwise, null.</param>
        /// <returns><include file='CustomAuditEvent.xml' path='CustomAuditEvent/TryGetValue[@name="key_value"]/returns/*' /></returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="key"/> is null or empty.
        /// </exception>
        public bool TryGetValue(string key, out object value)
        {
            // Stricter than the dictionary contract: an empty key throws here instead of returning
            // false.
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key cannot be null or empty.", "key");
            }

            if (propsDict.ContainsKey(key))
            {
                value = propsDict[key];
                return true;
            }
            value = null;
            return false;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Builds one record per property in the dictionary's enumeration order. Each record is a
        /// key length, the key, and then a type-tagged value. The binary result is returned as a
        /// single Base64 string.
        /// </summary>
        private string ConstructDataBag()
        {
            string customdata;
            // 16384 is only the starting capacity. MemoryStream grows past it as needed.
            using (BinaryWriter writer = new BinaryWriter(new MemoryStream(16384)))
            {
                foreach (KeyValuePair<string, object> pair in propsDict)
                {
                    short cchKey = (short)pair.Key.Length;
                    writer.Write((short)(cchKey * 2));
                    // BinaryWriter.Write(string) adds its own 7-bit-encoded length prefix and
                    // writes UTF-8. That prefix follows the count written just before it.
                    writer.Write(pair.Key);

                    WriteVariantData(writer, pair.Value);
                }

                // GetBuffer returns the whole backing array, which is usually longer than the
                // data. Length bounds the Base64 conversion to the bytes actually written.
                MemoryStream msWriter = (MemoryStream)writer.BaseStream;

                customdata = Convert.ToBase64String(msWriter.GetBuffer(), 0, (int)msWriter.Length, Base64FormattingOptions.None);
            }
            return customdata;
        } //end constructDataBag

        /// <summary>
        /// Writes a 2-byte type tag followed by the payload. Exact runtime types are matched, so an
        /// enum, a nullable, or a subclass value falls through to the collection check or to
        /// NotSupportedException.
        /// </summary>
        private static void WriteVariantData(BinaryWriter writer, object value)
        {
            // Never reached from the public Add or indexer, which reject null. AddXxx helpers can
            // store null properties, though (for example a null Comment), and those are written as
            // the empty tag.
            if (value == null)
            {
                writer.Write((short)0); // WIN32 VARIANT.VT_EMPTY;
                return;
            }

            Type type = value.GetType();

            if (type == typeof(bool))
            {
                writer.Write((short)11); // WIN32 VARIANT.VT_BOOL
                writer.Write((bool)value);
                return;
            }

            if (type == typeof(decimal))
            {
                writer.Write((short)14); // WIN32 VARIANT.VT_DECIMAL
                // Decimals are sent as invariant-culture text, so "1.5" never becomes "1,5" under
                // a comma-decimal culture.
                string str = ((decimal)value).ToString(CultureInfo.InvariantCulture);
                writer.Write((short)(str.Length * 2));
                writer.Write(str);
                return;
            }

            if (type == typeof(DateTime))
            {
                writer.Write((short)7);
                // Stored as a Windows FILETIME in UTC. ToFileTimeUtc throws
                // ArgumentOutOfRangeException for dates before 1601-01-01.
                writer.Write(((DateTime)value).ToFileTimeUtc());
                return;
            }

            if (type == typeof(string))
            {
                writer.Write((short)8); // WIN32 VARIANT.VT_BSTR
                string str = (string)value;
                writer.Write((short)(str.Length * 2));
                writer.Write(str);
                return;
            }

            if (type == typeof(byte))
            {
                writer.Write((short)17);
                writer.Write((byte)value);
                return;
            }

            if (type == typeof(short))
            {
                writer.Write((short)2);
                writer.Write((short)value);
                return;
            }

            if (type == typeof(char))
            {
                // A char is sent as a one-character string with the string tag. The server never
                // sees a distinct char type.
                string str = (new string((char)value, 1));
                writer.Write((short)8); // WIN32 VARIANT.VT_BSTR
                writer.Write((short)(str.Length * 2)); // two-byte Unicode
                writer.Write(str);
                return;
            }

            if (type == typeof(ushort))
            {
                writer.Write((short)18);
                writer.Write((ushort)value);
                return;
            }

            if (type == typeof(int))
            {
                writer.Write((short)22);
                writer.Write((int)value);
                return;
            }

            if (type == typeof(uint))
            {
                writer.Write((short)23);
                writer.Write((uint)value);
                return;
            }

            if (type == typeof(long))
            {
                writer.Write((short)20);
                writer.Write((long)value);
                return;
            }

            if (type == typeof(ulong))
            {
                writer.Write((short)21);
                writer.Write((ulong)value);
                return;
            }

            if (type == typeof(float))
            {
                writer.Write((short)4);
                writer.Write((float)value);
                return;
            }

            if (type == typeof(double))
            {
                writer.Write((short)5);
                writer.Write((double)value);
                return;
            }

            // Strings are matched above, before this branch. Any other ICollection, such as an
            // array or a List, is sent as a typed array.
            if (value is System.Collections.ICollection)
            {
                WriteVariantArrayData(writer, value);
                return;
            }

            throw new NotSupportedException("value");
        }

        private static void WriteVariantArrayData(BinaryWriter writer, object value)
        {
            ICollection collectionValue = (ICollection)value;
            // The element count must fit the unsigned 16-bit count field written next. For
            // example, 65535 elements are accepted and 65536 are rejected.
            if (collectionValue.Count > 0xFFFF)
            {
                throw new ObnevioRepositoryException(ObnevioResource.LFCR_E_AUDIT_DATA_TOO_LARGE); // TF_E_TOOMANYVALUES
            }
            writer.Write((ushort)collectionValue.Count);

            // The element type determines both the array tag and how each element is written. An
            // unsupported element type throws, but only after the count has already been written
            // to the stream.
            Type elemType = TypeSystem.GetElementType(value.GetType());

            if (elemType == typeof(decimal))
            {
                writer.Write((short)8206);
                // The cast to IEnumerable<decimal> needs a generic collection. A non-generic
                // ICollection whose element type resolves here fails with InvalidCastException.
                foreach (decimal elem in (IEnumerable<decimal>)collectionValue)
                {
                    string str = elem.ToString(CultureInfo.InvariantCulture);
                    writer.Write((short)(str.Length * 2));
                    writer.Write(str);
                }
            }
            else if (elemType == typeof(DateTime))
            {
                writer.Write((short)8199);
                foreach (DateTime elem in (IEnumerable<DateTime>)collectionValue)
                {
                    writer.Write(elem.ToFileTimeUtc());
                }
            }
            else if (elemType == typeof(string))
            {
                writer.Write((short)8200);
                foreach (string elem in (IEnumerable<string>)collectionValue)
                {
                    writer.Write((short)(elem.Length * 2));
                    writer.Write(elem);
                }
            }
            else if (elemType == typeof(bool))
            {
                writer.Write((short)8203);
                foreach (bool elem in (IEnumerable<bool>)collectionValue)
                {
                    writer.Write(elem);
                }
            }
            else if (elemType == typeof(int))
            {
                writer.Write((short)8214);
                foreach (int elem in (IEnumerable<int>)collectionValue)
                {
                    writer.Write(elem);
                }
            }
            else if (elemType == typeof(uint))
            {
                writer.Write((short)8215);
                foreach (uint elem in (IEnumerable<uint>)collectionValue)
                {
                    writer.Write(elem);
                }
            }
            else if (elemType == typeof(short))
            {
                writer.Write((short)8194);
                foreach (short elem in (IEnumerable<short>)collectionValue)
                {
                    writer.Write(elem);
                }
            }
            else if (elemType == typeof(char))
            {
                writer.Write((short)8200);
                foreach (char elem in (IEnumerable<char>)collectionValue)
                {
                    string str = new string(elem, 1);
                    writer.Write((short)(str.Length * 2)); // two-byte Unicode
                    writer.Write(str);
                }
            }
            else if (elemType == typeof(ushort))
            {
                writer.Write((short)8210);
                foreach (ushort elem in (IEnumerable<ushort>)collectionValue)
                {
                    writer.Write(elem);
                }
            }
            else if (elemType == typeof(long))
            {
                writer.Write((short)8212);
                foreach (long elem in (IEnumerable<long>)collectionValue)
                {
                    writer.Write(elem);
                }
            }
            else if (elemType == typeof(ulong))
            {
                writer.Write((short)8213);
                foreach (ulong elem in (IEnumerable<ulong>)collectionValue)
                {
                    writer.Write(elem);
                }
            }
            else if (elemType == typeof(float))
            {
                writer.Write((short)8196);
                foreach (float elem in (IEnumerable<float>)collectionValue)
                {
                    float f = (float)elem;
                    writer.Write(f);
                }
            }
            else if (elemType == typeof(double))
            {
                writer.Write((short)8197);
                foreach (double elem in (IEnumerable<double>)collectionValue)
                {
                    double d = (double)elem;
                    writer.Write(d);
                }
            }
            else if (elemType == typeof(byte))
            {
                writer.Write((short)8209);
                foreach (byte elem in (IEnumerable<byte>)collectionValue)
                {
                    writer.Write(elem);
                }
            }
            else
                throw new NotSupportedException("Collections of the specified type are not supported in custom audit event records.");
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/ReportEvent/*' />
        /// <exception cref="System.Net.WebException">
        /// Thrown if an error occurred accessing the network.
        /// </exception>
        public void ReportAuditEvent()
        {
            // An empty event sends nothing and reports no error. No request reaches the server.
            if (propsDict.Count == 0)
            {
                return;
            }

            // The data bag is built before the request is created, so NotSupportedException for an
            // unsupported value type is thrown before any network traffic.
            string customdata = ConstructDataBag();

            HttpUrl url = new HttpUrl("/+LF/customaudit");
            // The reason is named only by its Id in the query string, and the properties travel in
            // the XML body.
            url.InsertQuery("id", reason.Id);
            using (HttpRequest request = session.CreateRequest(url))
            {
                request.Method = "POST";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                // The XML body is written and closed before SendRequest. The request stream has to
                // be complete before the response can be read.
                XmlWriter xmlWriter = System.Xml.XmlWriter.Create(request.GetRequestStream());
                xmlWriter.WriteStartElement("LF", "customauditevent", "http://obnevio.com/namespaces/cr/");
                xmlWriter.WriteElementString("customdata", "http://obnevio.com/namespaces/cr/", customdata);
                xmlWriter.WriteEndElement();
                xmlWriter.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    // Any status other than 200 is turned into an exception by
                    // ProtocolUtil.DecodeError. Properties stay in the dictionary after a
                    // successful send, so a second call reports them again.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }
            }
        }
        #endregion

        #region IEnumerable members

        /// <summary>
        /// Returns an enumerator that iterates through the collection of key-value pairs contained in the current instance of CustomAuditEvent.
        /// </summary>
        /// <returns>
        /// An enumerator that can be used to iterate through the collection of key-value pairs contained in the current instance of CustomAuditEvent.
        /// </returns>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // The explicit interface cast selects the enumerator typed as
            // IEnumerator<KeyValuePair<string, object>>, which the wrapper expects.
            return new Enumerator(((IDictionary<string, object>)propsDict).GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns a value indicating whether the collection is read-only.
        /// </summary>
        /// <returns>
        /// A value indicating whether the collection is read-only.
        /// </returns>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Gets the number of key-value pairs contained in the current instance of CustomAuditEvent.
        /// </summary>
        /// <returns>
        /// int
        /// </returns>
        public int Count
        {
            get { return propsDict.Count; }
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/Add[@name="KeyValuePair"]/*' />
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="item"/> is null.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the length of <paramref name="item.Key"/> is null or an empty string.
        /// Thrown if the length of <paramref name="item.Key"/> is greater than 256 characters.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="item.Key"/> was not in the correct format.
        /// </exception>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if <paramref name="item.Key"/> is already in the dictionary.<br/>
        /// Thrown if <paramref name="item.Key"/> is a system property that can't be set manually.
        /// </exception>
        /// <include file='CustomAuditEvent.xml' path='remarks/CustomAuditEventRemarks/Add_Remarks1/*' />
        /// <include file='CustomAuditEvent.xml' path='remarks/CustomAuditEventRemarks/Add_Remarks2/*' />
        /// <include file='CustomAuditEvent.xml' path='remarks/CustomAuditEventRemarks/Add_Remarks3/*' />
        /// <include file='CustomAuditEvent.xml' path='remarks/CustomAuditEventRemarks/Add_Example/*' />
        public void Add(KeyValuePair<string, object> item)
        {
            this.Add(item.Key, item.Value);
        }

        /// <summary>
        /// Determines whether the <see cref="Audit.CustomAuditEvent"/> contains a specific key.
        /// </summary>
        /// <param name="item"> The key to locate in the CustomAuditEvent.</param>
        /// <returns>
        /// true if <paramref name="item"/> is found in the CustomAuditEvent; otherwise, false.
        /// </returns>
        /// <remarks>
        /// A value of true indicates that the key exists in the CustomAuditEvent. A value of false indicates that the specified key does not exist in the CustomAuditEvent.
        /// </remarks>
        public bool Contains(KeyValuePair<string, object> item)
        {
            // Only the key is compared; the value in item is ignored.
            return propsDict.ContainsKey(item.Key);
        }

        /// <summary>
        /// Copies the elements of the <see cref="Audit.CustomAuditEvent"/> to an array, starting at the specified <paramref name="arrayIndex"/> index.
        /// </summary>
        /// <param name="array">The one-dimensional <see cref="System.Array"/> that is the destination of the elements specified through CustomAuditEvent. The <see cref="System.Array"/> must have zero-based indexing.</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        /// <exception cref="ArgumentNullException">
        /// Thrown if the <paramref name="array"/> is null.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if <paramref name="arrayIndex"/> is less than 0.<br/>
        /// Thrown if <paramref name="arrayIndex"/> plus the number of elements in this dictionary is greater than the length of the <paramref name="array"/>.
        /// </exception>
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            // Checks that the whole set fits before copying, so the array is never partly filled.
            // For example, 3 properties at index 2 need a length of at least 5.
            if (arrayIndex < 0 || arrayIndex + propsDict.Count > array.Length)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }

            foreach (KeyValuePair<string, object> pair in propsDict)
            {
                array[arrayIndex++] = new KeyValuePair<string, object>(pair.Key, pair.Value);
            }
        }

        /// <include file='CustomAuditEvent.xml' path='CustomAuditEvent/Remove[@name="KeyValuePair"]/*' />
        /// <returns><include file='CustomAuditEvent.xml' path='CustomAuditEvent/Remove[@name="KeyValuePair"]/returns/*' /></returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="item.Key"/> is null.
        /// </exception>
        public bool Remove(KeyValuePair<string, object> item)
        {
            // Skips every check in Remove(string): system keys can be removed through this
            // overload, and a missing key returns false. A null key throws from the inner
            // dictionary.
            return propsDict.Remove(item.Key);
        }

        #endregion
    }
}
