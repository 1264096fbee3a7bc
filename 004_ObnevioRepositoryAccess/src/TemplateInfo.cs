using System;
using System.Xml;
using System.Security.Principal;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Obnevio.RepositoryAccess.Properties;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Encapsulates metadata about a Template on a Obnevio Repository Server.
    /// </summary>
    [Serializable]
    public class TemplateInfo : SecureObnevioObject
    {
        #region Fields
        /// <summary>
        /// Identifier of the template
        /// </summary>
        public int Id { get; internal set; }

        /// <summary>
        /// Internal so that Refresh can copy the name from the temporary instance it loads from the
        /// server.
        /// </summary>
        internal String name;
        private String description = "";
        private int entryCount = 0;
        private int accessmask = 0;
        private LfColor? color = null;
        private bool? hasFormLogicRule = null;
        private List<FieldInfo> containingFields = new List<FieldInfo>();
        /// <summary>
        /// The dirty flags are not serialized, so a deserialized copy reports no pending property
        /// changes.
        /// </summary>
        [NonSerialized]
        private TemplateProperties setProps = TemplateProperties.None;
        #endregion

        #region Object creation
        /// <summary>
        /// Constructs a new <see cref="TemplateInfo"/> object.
        /// </summary>
        public TemplateInfo() : base() { }

        /// <summary>
        /// Constructs a new <see cref="TemplateInfo"/> object.
        /// </summary>
        /// <param name="session">Session object used for accessing the server.</param>
        public TemplateInfo(Session session) : base(session) { }

        /// <summary>
        /// Constructs a <see cref="TemplateInfo"/> object.
        /// </summary>
        /// <param name="templateId">The identifier of the Template to represent.</param>
        /// <param name="session">Session instance used for accessing the server.</param>
        internal TemplateInfo(int templateId, Session session)
            : base(session)
        {
            this.Id = templateId;
        }

        /// <summary>
        /// Constructs a <see cref="TemplateInfo"/> object.
        /// </summary>
        /// <param name="templateName">The name of the Template to represent.</param>
        /// <param name="session">Session instance used for accessing the server.</param>
        internal TemplateInfo(String templateName, Session session)
            : base(session)
        {
            this.name = templateName;
        }

        /// <summary>
        /// Copy constructor for <see cref="TemplateInfo"/> object
        /// </summary>
        /// <param name="source">The object to be constructed from</param>
        public TemplateInfo(TemplateInfo source)
        {
            // Only name, description, color and field names are copied; Id, entry count and access
            // mask are not, so the copy is new and saving it creates another template.
            if (source == null)
                throw new ArgumentNullException("source");

            // Copying through the setters and AddField marks each copied value as modified, so the
            // copy will send all of them when saved.
            try
            {
                if (!String.IsNullOrEmpty(source.name))
                    this.Name = source.name;
                if (!String.IsNullOrEmpty(source.description))
                    this.Description = source.description;
                if (source.color != null)
                    this.Color = source.Color;

                if (source.containingFields != null)
                {
                    foreach (FieldInfo fieldInfo in source.containingFields)
                    {
                        AddField(fieldInfo.Name);
                    }
                }
            }
            catch (MemberAccessException)
            {
                // Ignore, copy as much as possible
            }
        }
        #endregion

        #region Modification methods

        /// <summary>
        /// <c>true</c> if any of the modifiable properties of this
        /// template object have been changed.
        /// <para>
        /// Does not include changes to child objects, unlike <see cref="SecureObnevioObject.IsPending">IsPending</see>.
        /// </para>
        /// </summary>
        public override bool IsModified
        {
            // The base IsModified is included so that pending security changes also count as
            // modifications.
            get { return setProps != TemplateProperties.None || base.IsModified; }
        }

        /// <summary>
        /// <c>true</c> if this is new object that hasn't been saved to the server yet.
        /// </summary>
        public override bool IsNew
        {
            get
            {
                // A template counts as new only without an Id, and then only if its name was set
                // locally or it has no name; one built from a name alone looks existing and is
                // addressed by that name.
                return Id == 0 &&
                       (IsPropertyModified(TemplateProperties.Name) || String.IsNullOrEmpty(name));
            }
        }

        /// <summary>
        /// The name of the Template.
        /// </summary>
        public virtual String Name
        {
            get { return name; }
            set
            {
                // A null or empty name is rejected, since GetUri needs either an Id or a name to
                // address the template.
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentException(Resources.EIC_INVALID_NAME, "value");

                // Setting the current value again does not mark the name modified, so a Save can
                // be avoided.
                if (value != name)
                {
                    name = value;
                    NoteModification(TemplateProperties.Name);
                }
            }
        }

        /// <summary>
        /// Description of the Template.
        /// </summary>
        public String Description
        {
            get { return description; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                if (value != description)
                {
                    description = value;
                    NoteModification(TemplateProperties.Description);
                }
            }
        }

        /// <summary>
        /// List of field names associated with the template
        /// </summary>
        public FieldInfo[] Fields
        {
            // A copy of the list is returned; changing the array does not change the template.
            get { return containingFields.ToArray(); }
        }

        /// <summary>
        /// Obtains information about the field with the given name
        /// </summary>
        /// <param name="fieldName">The name of the field to look</param>
        /// <returns>The <see cref="FieldInfo"/> object represents the requested field, <c>null</c> if no field exists with the given name</returns>
        public FieldInfo this[String fieldName]
        {
            get
            {
                if (fieldName == null)
                    throw new ArgumentNullException("fieldName");

                // A missing name gives position 0, which the position indexer turns into null.
                return this[PositionOfField(fieldName)];
            }
        }

        /// <summary>
        /// Obtains information about the field at the given position
        /// </summary>
        /// <param name="position">The 1 based position of the field to look</param>
        /// <returns>The <see cref="FieldInfo"/> object represents the requested field, <c>null</c> if no field exists with the given position</returns>
        public FieldInfo this[int position]
        {
            get
            {
                if (position < 1 || position > containingFields.Count)
                    return null;

                return (FieldInfo)containingFields[position - 1];
            }
        }

        /// <summary>
        /// Returns the number of fields in the template.
        /// </summary>
        public int FieldCount
        {
            get { return containingFields.Count; }
        }

        /// <summary>
        /// The color of the template used to form an association between the template and entry.
        /// </summary>
        public LfColor? Color
        {
            get { return color; }
            set
            {
                bool same;
                // Nullable comparison handles null on either side; two non-null colors are
                // compared by value.
                if (value == null || color == null)
                    same = (color == value);
                else
                    same = color.Value == value.Value;

                if (!same)
                {
                    color = value;
                    NoteModification(TemplateProperties.Color);
                }
            }
        }
        #endregion

        #region Field grouping

        /// <summary>
        /// Inserts a name of a field into the template at the given position.
        /// Does nothing if the name already exists.
        /// </summary>
        /// <param name="position">The 1 based position to inser the field</param>
        /// <param name="fieldName">The name of the field to look</param>
        public void InsertField(int position, string fieldName)
        {
            if (String.IsNullOrEmpty(fieldName))
                throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");

            // Position may be one past the last field, which appends; for example, with 3 fields,
            // position 4 adds a fourth.
            if (position < 1 || position > containingFields.Count + 1)
                throw new ArgumentOutOfRangeException("position");

            // Duplicates are found ignoring case, so "Amount" is not added when "amount" already
            // exists, and nothing is marked modified.
            if (ContainsField(fieldName))
                return;

            containingFields.Insert(position - 1, new FieldInfo(fieldName, this.Session));
            NoteModification(TemplateProperties.Fields);
        }

        /// <summary>
        /// Adds the name of a field to the template.  Does nothing if 
        /// the name already exists.
        /// </summary>
        /// <param name="fieldName">Name to add</param>
        public void AddField(String fieldName)
        {
            if (String.IsNullOrEmpty(fieldName))
                throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");

            if (ContainsField(fieldName))
                return;

            containingFields.Add(new FieldInfo(fieldName, this.Session));
            NoteModification(TemplateProperties.Fields);
        }

        /// <summary>
        /// Removes a field from the template by its name.
        /// </summary>
        /// <param name="fieldName">Name to remove</param>
        /// <returns><c>true</c> if field is found and removed, <c>false</c> otherwise.</returns>
        public Boolean RemoveField(String fieldName)
        {
            int position = PositionOfField(fieldName);
            // Zero is the not-found value from PositionOfField; 1 based positions are never zero.
            if (position == 0)
                return false;

            RemoveFieldAt(position);
            return true;
        }

        /// <summary>
        /// Removes a field from the template at the given 1 based position.
        /// </summary>
        /// <param name="position">1 based position of the field to remove</param>
        public void RemoveFieldAt(int position)
        {
            if (position < 1 || position > containingFields.Count)
                throw new ArgumentOutOfRangeException("position");

            containingFields.RemoveAt(position - 1);
            NoteModification(TemplateProperties.Fields);
        }

        /// <summary>
        /// Moves the field with the given name to a different position.
        /// </summary>
        /// <param name="fieldName">The name of the field to move</param>
        /// <param name="newPosition">The 1 based position to which the field should be moved</param>
        /// <returns>The position that the field has been moved, it might be different
        /// from the value come with newPosition if the move action was not sucessful.</returns>
        public int MoveField(String fieldName, int newPosition)
        {
            if (fieldName == null)
                throw new ArgumentNullException("fieldName");

            // The upper bound is Count + 1, yet the field is removed before insertion, so with 3
            // fields newPosition 4 makes Insert at index 3 on a list of 2, which throws.
            if (newPosition < 1 || newPosition > containingFields.Count + 1)
                throw new ArgumentOutOfRangeException("newPosition");

            int oldPosition = PositionOfField(fieldName);
            // An unknown name returns 0 and a move to the same place returns the old position,
            // neither marking the field list modified.
            if ((oldPosition == 0) || (newPosition == oldPosition))
                return oldPosition;

            FieldInfo field = (FieldInfo)containingFields[oldPosition - 1];
            containingFields.RemoveAt(oldPosition - 1);
            containingFields.Insert(newPosition - 1, field);
            NoteModification(TemplateProperties.Fields);

            return newPosition;
        }

        /// <summary>
        /// Moves the field at the given position to a different position.
        /// </summary>
        /// <param name="oldPosition">1 based position of the field to move</param>
        /// <param name="newPosition">1 based position to move the field to</param>
        /// <returns>The position that the field has been moved, it might be different
        /// from the value come with newPosition if the move action was not sucessful.</returns>
        public int MoveFieldAt(int oldPosition, int newPosition)
        {
            if (oldPosition < 1 || oldPosition > containingFields.Count)
                throw new ArgumentOutOfRangeException("oldPosition");

            if (newPosition < 1 || newPosition > containingFields.Count + 1)
                throw new ArgumentOutOfRangeException("newPosition");

            if (oldPosition == newPosition)
                return oldPosition;

            // Removal happens before insertion, so newPosition counts positions after removal:
            // moving position 1 to 3 among a, b, c gives b, c, a.
            FieldInfo field = (FieldInfo)containingFields[oldPosition - 1];
            containingFields.RemoveAt(oldPosition - 1);
            containingFields.Insert(newPosition - 1, field);
            NoteModification(TemplateProperties.Fields);

            return newPosition;
        }

        /// <summary>
        /// Checks if this template contains a field with the given name.
        /// </summary>
        /// <param name="fieldName">Name to check</param>
        /// <returns><c>true</c> if field is found in this template, <c>false</c> otherwise.</returns>
        public Boolean ContainsField(String fieldName)
        {
            return (PositionOfField(fieldName) != 0);
        }

        /// <summary>
        /// Returns the 1 based position of the field with the given name
        /// </summary>
        /// <param name="fieldName">The name of the field to find its position</param>
        /// <returns>1 based position of the field within the template. Zero is returned
        /// if the field cannot be found</returns>
        public int PositionOfField(String fieldName)
        {
            if (fieldName == null)
                throw new ArgumentNullException("fieldName");

            for (int i = 0; i < containingFields.Count; i++)
            {
                // Names match case-insensitively and ordinally, independent of culture, which
                // agrees with the duplicate check in AddField and InsertField.
                if (String.Compare(fieldName, containingFields[i].Name, StringComparison.OrdinalIgnoreCase) == 0)
                    return i + 1;
            }

            return 0;
        }

        /// <summary>
        /// Removes all fields from the template.
        /// 
        /// Does nothing if there are no fields in the template.
        /// </summary>
        public void ClearFields()
        {
            if (containingFields != null && containingFields.Count > 0)
            {
                containingFields.Clear();
                NoteModification(TemplateProperties.Fields);
            }
        }

        #endregion

        #region Server interaction

        /// <summary>
        /// Deletes this object from the Repository Server when
        /// <see cref="SecureObnevioObject.ObnevioObject.Save()">Save</see> is run.
        /// </summary>
        /// <exception cref="InvalidOperationException">Cannot delete objects that have not been identified.</exception>
        public void Delete()
        {
            // Deletion is only flagged here; the server delete happens in Save, and a new template
            // cannot be deleted because it has nothing to address.
            if (this.IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            WillDelete = true;
        }

        /// <inheritdoc/>
        public override void Refresh(Boolean keepChanges)
        {
            Refresh(keepChanges, true);
        }

        /// <summary>
        /// Refreshes the properties to the values recorded by the server, potentially updating the
        /// entry fields that were requested to be preloaded by the <see cref="Session" /> at that moment.
        /// </summary>
        /// <param name="keepChanges">Keep changes made to local copy and reapply after refreshing.
        /// <c>false</c> to discard changes.</param>
        /// <param name="preloadFields">If true, preload the fields specificed in
        /// <see cref="Session.PreloadEntryFields"/>; otherwise, load none</param>
        /// <exception cref="InvalidOperationException">This operation cannot be performed when the object is new.</exception>
        /// <exception cref="NotSupportedException">This operation cannot be performed in offline mode.</exception>
        public void Refresh(Boolean keepChanges, Boolean preloadFields)
        {
            if (this.IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            if (!this.IsConnected)
                throw new NoConnectionException();

            HttpUrl uri = GetUri();
            // Level 0 fetches the template itself; preloadprops tells the server whether to
            // include the preloaded entry fields.
            uri.InsertQuery("l", 0);
            uri.InsertQuery("preloadprops", preloadFields ? 1 : 0);

            // Loading into a separate instance keeps local edits intact so that they can be merged
            // property by property below.
            TemplateInfo info = new TemplateInfo(this.Id, this.Session);
            Template.GetFromServer(info, uri, this.Session);

            // Discarding changes clears the flags first, so every property below is then taken
            // from the server.
            if (!keepChanges)
            {
                this.WillDelete = false;
                this.setProps = TemplateProperties.None;
            }

            if (!IsPropertyModified(TemplateProperties.Name))
                this.name = info.name;
            if (!IsPropertyModified(TemplateProperties.Description))
                this.description = info.description;
            if (!IsPropertyModified(TemplateProperties.Fields))
                this.containingFields = info.containingFields;
            if (!IsPropertyModified(TemplateProperties.Color))
                this.color = info.color;

            // Values that cannot be edited locally are always taken from the server.
            this.hasFormLogicRule = info.hasFormLogicRule;
            this.entryCount = info.entryCount;
            this.accessmask = info.accessmask;

            this.Id = info.Id;

            // base.Refresh(false) is called after the merge; pending is cleared only if no delete
            // and no property changes remain.
            base.Refresh(false);
            if (!this.WillDelete && setProps == TemplateProperties.None)
                ClearPending();
        }

        /// <inheritdoc/>
        public override void Save()
        {
            if (!this.IsConnected)
                throw new NoConnectionException();

            if (this.WillDelete)
            {
                Template.DeleteFromServer(GetUri(), this.Session);

                // After deletion the object is treated as new again: the Id is cleared and every
                // property marked modified, so a later Save recreates it with all values.
                this.Id = 0;
                setProps = TemplateProperties.All;
            }
            else if (this.IsNew || this.IsModified)
            {
                // Only the template itself is sent when its own properties changed; base.Save
                // handles the rest, such as security.
                if (this.IsNew || this.IsPropertyModified(TemplateProperties.All))
                    Template.SaveToServer(this, GetUri(), IsNew, this.Session);
                
                setProps = TemplateProperties.None;
                base.Save();
            }
            else return;

            ClearPending();
        }

        /// <summary>
        /// Queries if this Template has any associated form logic rules and returns
        /// <c>true</c> if at least one Form Logic Rule is associated with the Template.
        /// </summary>
        public Boolean HasFormLogicRules()
        {
            // The result is cached, whether it came from the server listing or from
            // has_form_logic_rules; Refresh overwrites it with the server's value.
            if (hasFormLogicRule != null)
                return hasFormLogicRule.Value;

            // This fetches all rules just to test for one, and throws for a new or disconnected
            // template.
            hasFormLogicRule = this.GetFormLogicRules().Length > 0;
            return hasFormLogicRule.Value;
        }

        /// <summary>
        /// Queries server if this Template is associated with any entries.
        /// </summary>
        /// <returns>The number of associated entries with this template</returns>
        /// <exception cref="InvalidOperationException">This operation cannot be performed when the object is new.</exception>
        /// <exception cref="NoConnectionException">This operation cannot be performed offline.</exception>
        public int GetAssignedEntryCount()
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected)
                throw new NoConnectionException();

            HttpUrl uri = GetUri();
            // Level 3 returns the entry count; loading into this instance overwrites other values
            // with the server's, even unsaved edits.
            uri.InsertQuery("l", 3);
            uri.InsertQuery("preloadprops", 0);
            Template.GetFromServer(this, uri, this.Session);

            return this.entryCount;
        }

        /// <summary>
        /// Returns a list <see cref="FormLogicRuleInfo"/> items for this Template.
        /// </summary>
        public FormLogicRuleInfo[] GetFormLogicRules()
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected)
                throw new NoConnectionException();

            List<FormLogicRuleInfo> list = new List<FormLogicRuleInfo>();
            // The rules are read into an array so the caller does not hold a reader open.
            foreach (FormLogicRuleInfo info in FormLogicRule.GetAll(this.Id, this.Session))
                list.Add(info);

            return list.ToArray();
        }
        #endregion

        #region Ownership and Permissions

        /// <summary>
        /// Returns the access control settings for this Template.
        /// </summary>
        /// <returns>The <see cref="TemplateSecurity"/> object for the current Template.</returns>
        public TemplateSecurity GetAccessControl()
        {
            return (TemplateSecurity)GetSecurity();
        }

        /// <summary>
        /// Applies the provided access control settings to this Template.
        /// </summary>
        /// <param name="templateSecurity">The security for the current Template.</param>
        public void SetAccessControl(TemplateSecurity templateSecurity)
        {
            SetSecurity(templateSecurity);
        }

        /// <summary>
        /// Returns the Effective Permissions indicating the rights for this Template for the
        /// current login session.
        /// </summary>
        public TemplateRights GetEffectiveRights()
        {
            return (TemplateRights)GetEffectiveMask();
        }

        /// <summary>
        /// Returns the Effective Permissions indicating the rights this Template for the
        /// specified identity.
        /// </summary>
        public TemplateRights GetEffectiveRights(IdentityReference ident)
        {
            return (TemplateRights)GetEffectiveMask(ident);
        }

        /// <summary>
        /// Returns the Effective Permissions indicating the rights this Template for the
        /// specified Repository account.
        /// </summary>
        public TemplateRights GetEffectiveRights(AccountReference lfAcct)
        {
            return (TemplateRights)GetEffectiveMask(lfAcct);
        }

        /// <summary>
        /// Returns the Base Permissions indicating the rights that appear under the Entries tab for
        /// the specified Repository account.
        /// </summary>
        public TemplateRights GetAclDisplayRights(AccountReference lfAcct)
        {
            return (TemplateRights)GetAclDisplayMask(lfAcct);
        }

        /// <summary>
        /// Returns the Base Permissions indicating the rights that appear under the Entries tab for
        /// the specified login account.
        /// </summary>
        public TemplateRights GetAclDisplayRights(IdentityReference ident)
        {
            return (TemplateRights)GetAclDisplayMask(ident);
        }
        #endregion

        #region XML serialization
        /// <summary>
        /// Deserializes the template from the specified XML document.
        /// </summary>
        /// <param name="reader">XmlReader positioned at the beginning of the template's XML CDATA.</param>
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
            MessageId = "System.Xml.XmlReader", Justification = "API consistency")]
        internal void FromXml(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                switch (reader.LocalName)
                {
                    case "id":
                        this.Id = XmlConvert.ToInt32(reader.Value);
                        break;
                    case "name":
                        this.name = reader.Value;
                        break;
                    case "descrip":
                        this.description = reader.Value;
                        break;
                    case "has_form_logic_rules":
                        this.hasFormLogicRule = XmlConvert.ToBoolean(reader.Value);
                        break;
                    case "color":
                        if (string.IsNullOrEmpty(reader.Value))
                            color = null;
                        else
                        {
                            // The attribute is parsed as hex; -1 (all bits set) means transparent,
                            // anything else is a BGR value.
                            int colorBGR = System.Convert.ToInt32(reader.Value, 16);

                            if (colorBGR == -1)
                                color = LfColor.TRANSPARENT;
                            else
                                color = LfColor.FromBgr(colorBGR);
                        }
                        break;
                }
            }

            // special case: in theory this can't happen because the server's response
            // always has entrycount and accessmask but we'll handle it anyway
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            // loop to scan for elements we need to handle
            // when we reach the end elements for this object,
            // return to the caller
            while (reader.Read())
            {
                // Reading stops at the closing pset tag, leaving the reader on that end element
                // for the caller.
                if ((reader.NodeType == XmlNodeType.EndElement) &&
                    (reader.NamespaceURI == "http://obnevio.com/namespaces/cr/") &&
                    (reader.LocalName == "pset"))
                    // end of pset element; we can return to caller
                    break;

                if ((reader.NodeType == XmlNodeType.Element) &&
                    (reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"))
                {
                    if (reader.LocalName == "entrycount")
                        entryCount = XmlConvert.ToInt32(reader.ReadString());
                    else if (reader.LocalName == "accessmask")
                        accessmask = XmlConvert.ToInt32(reader.ReadString());
                    else if (reader.LocalName == "properties")
                    {
                        // The field list is replaced, not merged, every time the server sends
                        // properties.
                        containingFields.Clear();
                        if (!reader.IsEmptyElement)
                        {
                            while (reader.Read())
                            {
                                if ((reader.NodeType == XmlNodeType.EndElement) &&
                                (reader.NamespaceURI == "http://obnevio.com/namespaces/cr/") &&
                                (reader.LocalName == "properties"))
                                    break;

                                if ((reader.NodeType == XmlNodeType.Element) &&
                                    (reader.NamespaceURI == "http://obnevio.com/namespaces/cr/") &&
                                    (reader.LocalName == "prop"))
                                {
                                    FieldInfo field = new FieldInfo(this.Session);
                                    field.FromXml(reader);
                                    containingFields.Add(field);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serializes the template to the specified XML document.
        /// </summary>
        /// <param name="writer">Contains the contents of the template's XML CDATA.</param>
        /// <param name="serverVer">Server version, the serialized document must
        /// comply with the server protocol version.</param>
        /// <param name="allProps"><c>true</c> to serialize all properties, not just those that are modified.</param>
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
            MessageId = "System.Xml.XmlWriter", Justification = "API consistency")]
        internal void ToXml(XmlWriter writer, LFVersion serverVer, bool allProps)
        {
            writer.WriteStartElement("LF", "pset", "http://obnevio.com/namespaces/cr/");

            // An Id of 0 or less is left out, so the server identifies the template by name or
            // creates it.
            if (this.Id > 0)
                writer.WriteAttributeString("id", this.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (allProps || IsPropertyModified(TemplateProperties.Name))
                writer.WriteAttributeString("name", this.name);

            if (allProps || IsPropertyModified(TemplateProperties.Description))
                writer.WriteAttributeString("descrip", this.description);

            // A non-null color is always written, even when unchanged, and saving one to a server
            // older than LF_83 throws; a null color is then skipped there.
            if (allProps || IsPropertyModified(TemplateProperties.Color) || this.color != null)
            {
                if (serverVer < LFVersion.LF_83)
                {
                    if (this.color != null)
                        throw new UnsupportedFeatureException(LFVersion.LF_83, "color");
                }
                else
                {
                    // An empty color attribute is how a cleared color is sent; FromXml reads empty
                    // as null.
                    writer.WriteAttributeString("color",
                        this.color != null ? System.Xml.XmlConvert.ToString(this.Color.Value.ToBgr()) : "");
                }
            }

            // The whole ordered list is sent whenever any field change was made, since the server
            // receives the full list, not a change set.
            if (allProps || IsPropertyModified(TemplateProperties.Fields))
            {
                writer.WriteStartElement("properties", "http://obnevio.com/namespaces/cr/");

                foreach (FieldInfo fieldInfo in this.containingFields)
                {
                    writer.WriteStartElement("prop", "http://obnevio.com/namespaces/cr/");
                    writer.WriteAttributeString("name", fieldInfo.Name);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement(); //pset
        }
        #endregion

        #region Internal methods to support base class behaviors
        /// <summary>
        /// Returns the HttpURL to the Template
        /// </summary>
        private HttpUrl GetUri()
        {
            // The Id is preferred; the name is used only for a template not yet identified by Id.
            if (Id != 0)
                return Template.GetUri(Id);
            else if (!String.IsNullOrEmpty(this.name))
                return Template.GetUri(this.name);
            else
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
        }

        internal override ObnevioObjectSecurity CreateNewSecurity()
        {
            return new TemplateSecurity();
        }

        internal override HttpUrl GetSecurityUri()
        {
            return GetUri();
        }
        #endregion

        #region Modification methods

        private void NoteModification(TemplateProperties property)
        {
            // Flags build up until Save or a non-keeping Refresh clears them.
            this.setProps |= property;

            SetPending();
        }

        private Boolean IsPropertyModified(TemplateProperties property)
        {
            return ((this.setProps & property) != 0);
        }

        [Flags]
        private enum TemplateProperties
        {
            None = 0,
            Id = 1,
            Name = 2,
            Description = 4,
            Fields = 8,
            Color = 16,
            /// <summary>
            /// All includes Id, which is never set alone; after a delete, All marks every property
            /// for the next save.
            /// </summary>
            All = Id | Name | Description | Fields | Color,
        }
        #endregion
    }
}
