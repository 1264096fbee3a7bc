/*
 * Models a form logic rule for one template field, kept locally and synchronized with the server
 * through the FormLogicRule helpers. Setters record each changed property as a bit in setProps and
 * mark the object pending. Refresh merges a fresh server copy without overwriting flagged values,
 * Save sends either a delete or a create/update, and ToXml writes only the flagged properties.
 * FromXml and its list helpers walk a reader positioned on the rule element, and
 * FormLogicQuery.FromXml parses each nested query. A rule with any queries is not simple, which
 * clears its bound column, bound table, sort column and required flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Data;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// A single query attached to a rule; ToXml writes it back only when its Query text is
    /// non-empty.
    /// </summary>
    public struct FormLogicQuery
    {
        public string Query { get; set; }
        public string Condition { get; set; }
        public bool ValueRequired { get; set; }

        /// <summary>
        /// Parses one form_logic_query element starting at its start tag. For a non-empty element
        /// it stops on the matching end tag without reading past it, so the caller's own Read moves
        /// on. For an empty element the reader is not moved and all members keep their defaults.
        /// </summary>
        internal static FormLogicQuery FromXml(XmlReader reader)
        {
            var res = new FormLogicQuery();
            if (!reader.IsEmptyElement)
            {
                while (!reader.EOF)
                {
                    // Break when it closes
                    if (reader.LocalName == "form_logic_query"
                        && reader.NodeType == XmlNodeType.EndElement
                        && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                        break;

                    // React to children
                    if (reader.NodeType == XmlNodeType.Element
                        && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                    {
                        switch (reader.LocalName)
                        {
                            case "query_text":
                                res.Query = reader.ReadString();
                                break;
                            case "query_condition":
                                res.Condition = reader.ReadString();
                                break;
                            case "value_required":
                                // Only the text "1" yields true; any other text, including "0" or
                                // "T", gives false.
                                res.ValueRequired = reader.ReadString() == "1";
                                break;
                        }
                    }
                    reader.Read();
                }
            }

            return res;
        }
    }

    public class FormLogicRuleInfo : ObnevioObject
    {
        /// <summary>
        /// One bit per tracked property, kept in setProps. TemplateId and FieldId have bits, but
        /// their setters never record them.
        /// </summary>
        [Flags]
        enum FormLogicRuleProperties
        {
            TemplateId = (1 << 0),
            FieldId = (1 << 1),
            Validate = (1 << 2),
            Required = (1 << 3),
            BoundColumn = (1 << 4),
            BoundTable = (1 << 5),
            SortColumn = (1 << 6),
            SortOrder = (1 << 7),
            ParentFields = (1 << 8),
            Queries = (1 << 9),

            AllWritable =
                  (1 << 0) | (1 << 1) | (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5)
                | (1 << 6) | (1 << 7) | (1 << 8) | (1 << 9),
            // One for each property
            All = AllWritable,
        };

        public FormLogicRuleInfo() : base()
        {
        }

        /// <summary>
        /// Used for rules built from server data, so the identifiers cannot be changed afterwards.
        /// </summary>
        internal FormLogicRuleInfo(Session session)
            : base(session)
        {
            isNew = false;
        }

        /// <summary>
        /// Copies through the public setters, so the copy starts as a new rule whose changes are
        /// flagged for saving. A setter flags only a value that differs from the default; for
        /// example, a source with Validate false leaves the Validate bit clear. Queries is assigned
        /// after the bound and sort values, so a source with queries ends with those cleared and
        /// IsValueRequired false.
        /// </summary>
        public FormLogicRuleInfo(FormLogicRuleInfo info)
        {
            isNew = true;
            if (info.TemplateId > 0)
                this.TemplateId = info.TemplateId;
            if (info.FieldId > 0)
                this.FieldId = info.FieldId;
            if (!String.IsNullOrEmpty(info.boundCol))
                this.BoundColumn = info.boundCol;
            if (info.boundTable > 0)
                this.BoundTable = info.boundTable;
            if (!String.IsNullOrEmpty(info.sortCol))
                this.SortColumn = info.sortCol;
            Validate = info.validate;
            IsValueRequired = info.required;
            SortDirection = info.sortDir;
            if (info.queries != null && info.queries.Count > 0)
                Queries = info.queries.ToArray();
            if (info.parentIds != null && info.parentIds.Count > 0)
                ParentFields = info.parentIds.ToArray();
        }

        /// <summary>
        /// Bit set of properties changed since the last load, Save or discarding Refresh; a
        /// non-zero value means IsModified.
        /// </summary>
        FormLogicRuleProperties setProps;
        private string boundCol = string.Empty;
        private bool validate = false;
        /// <summary>
        /// Starts true, matching the initial true of isSimple.
        /// </summary>
        private bool required = true;
        private string sortCol = string.Empty;
        private SortDirection sortDir = SortDirection.Ascending;
        private List<FormLogicQuery> queries = null;
        private List<int> parentIds = null;
        private int psetId = 0;
        private int fieldId = 0;
        private int boundTable = 0;

        /// <summary>
        /// True until the rule is read from or saved to the server; a completed delete in Save sets
        /// it back to true.
        /// </summary>
        private bool isNew = true;
        public override bool IsNew
        {
            get
            {
                return isNew;
            }
        }

        public override bool IsModified
        {
            get
            {
                return setProps != 0;
            }
        }

        /// <summary>
        /// The identifiers are assigned while isNew still holds its initial true, since both
        /// setters throw once it is false.
        /// </summary>
        internal FormLogicRuleInfo(int templateId, int fieldId, Session session)
            : base(session)
        {
            TemplateId = templateId;
            FieldId = fieldId;
            isNew = false;
        }

        /// <summary>
        /// Writable only on a new rule and only with a positive value. Changes are not recorded in
        /// setProps, yet ToXml always writes the value.
        /// </summary>
        public int TemplateId
        {
            get
            {
                return psetId;
            }
            set
            {
                if (!isNew)
                    throw new InvalidOperationException();
                if (value < 1)
                    throw new ArgumentOutOfRangeException("value");
                psetId = value;
            }
        }

        /// <summary>
        /// Same rules as TemplateId: new rules only, positive values only, never flagged.
        /// </summary>
        public int FieldId
        {
            get
            {
                return fieldId;
            }
            set
            {
                if (!isNew)
                    throw new InvalidOperationException();
                if (value < 1)
                    throw new ArgumentOutOfRangeException("value");
                fieldId = value;
            }
        }

        /// <summary>
        /// This and the following scalar setters record a modification only when the value actually
        /// changes, so assigning the current value leaves IsModified unchanged.
        /// </summary>
        public bool IsValueRequired
        {
            get
            {
                return required;
            }
            set
            {
                if (value != required)
                {
                    required = value;
                    NoteModification(FormLogicRuleProperties.Required);
                }
            }
        }
        public bool Validate
        {
            get
            {
                return validate;
            }
            set
            {
                if (value != validate)
                {
                    validate = value;
                    NoteModification(FormLogicRuleProperties.Validate);
                }
            }
        }

        public string BoundColumn
        {
            get
            {
                return boundCol;
            }
            set
            {
                if (value != boundCol)
                {
                    boundCol = value;
                    NoteModification(FormLogicRuleProperties.BoundColumn);
                }
            }
        }

        public int BoundTable
        {
            get
            {
                return boundTable;
            }
            set
            {
                if (value != boundTable)
                {
                    boundTable = value;
                    NoteModification(FormLogicRuleProperties.BoundTable);
                }
            }
        }

        public string SortColumn
        {
            get
            {
                return sortCol;
            }
            set
            {
                if (value != sortCol)
                {
                    sortCol = value;
                    NoteModification(FormLogicRuleProperties.SortColumn);
                }
            }
        }

        public SortDirection SortDirection
        {
            get
            {
                return sortDir;
            }
            set
            {
                if (value != sortDir)
                {
                    sortDir = value;
                    NoteModification(FormLogicRuleProperties.SortOrder);
                }
            }
        }

        bool isSimple = true;
        /// <summary>
        /// Derived from whether the rule has queries. Setting it true forces required to true;
        /// setting it false clears the bound column, bound table and sort column and sets required
        /// false. These writes bypass NoteModification, so they change no bits.
        /// </summary>
        public bool IsSimple
        {
            get
            {
                return isSimple;
            }
            private set
            {
                if (value)
                {
                    required = true;
                }
                else
                {
                    boundCol = string.Empty;
                    boundTable = 0;
                    sortCol = string.Empty;
                    required = false;
                }
                isSimple = value;
            }
        }

        /// <summary>
        /// The getter returns a copy, so editing the array does not change the rule; assign a new
        /// array instead.
        /// </summary>
        public int[] ParentFields
        {
            get
            {
                if (parentIds == null)
                    parentIds = new List<int>();
                return parentIds.ToArray();
            }
            set
            {
                if (parentIds == null)
                    parentIds = new List<int>();
                else
                    parentIds.Clear();
                if (value != null)
                    parentIds.AddRange(value);
                // Flagged even when the same values are assigned; a null value leaves an empty
                // list.
                NoteModification(FormLogicRuleProperties.ParentFields);
            }
        }

        public FormLogicQuery[] Queries
        {
            get
            {
                if (queries == null)
                    queries = new List<FormLogicQuery>();
                return queries.ToArray();
            }
            set
            {
                if (queries == null)
                    queries = new List<FormLogicQuery>();
                else
                    queries.Clear();
                if (value != null)
                    queries.AddRange(value);
                // Example: assigning two queries makes the rule non-simple and clears its bound
                // and sort settings. Assigning null or an empty array makes it simple again, with
                // required reset to true.
                IsSimple = (value == null || value.Length == 0);
                NoteModification(FormLogicRuleProperties.Queries);
            }
        }

        public int[] GetRelatedFields(FormLogicRuleRelationship relationship)
        {
            return FormLogicRule.GetRelatedFields(TemplateId, FieldId, relationship, Session);
        }

        public LfDataReader GetDataReader(FieldValueCollection fieldVals)
        {
            // Passes -1 as the starting index and discards the index written back by the query
            // operation.
            int dummy = -1;
            return GetDataReader(fieldVals, ref dummy);
        }
        public LfDataReader GetDataReader(FieldValueCollection fieldVals, ref int index)
        {
            // The index goes into GetQueryUri and is then updated by GetQueryOperation through the
            // ref parameter, so the caller sees the new value.
            Guid queryGuid = FormLogicRule.GetQueryOperation(FormLogicRule.GetQueryUri(TemplateId, FieldId, index), mySession, fieldVals, ref index);
            return new LfDataReader(mySession, queryGuid, TableType.BuiltIn, System.Data.CommandBehavior.Default);
        }

        public void Delete()
        {
            // Only marks the rule; the server delete happens in the next Save.
            WillDelete = true;
        }

        /// <summary>
        /// Requires an identified, connected rule. A fresh copy is loaded from the server. With
        /// keepChanges false, the pending delete and all change bits are dropped first, so every
        /// field is replaced; otherwise only fields whose bit is clear are replaced. Example: after
        /// setting SortColumn, Refresh(true) keeps the local sort column but takes the server's
        /// bound column.
        /// </summary>
        public override void Refresh(bool keepChanges)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected)
                throw new NoConnectionException();

            FormLogicRuleInfo info = new FormLogicRuleInfo(TemplateId, FieldId, Session);
            FormLogicRule.GetFromServer(info, GetUri(), Session);

            if (!keepChanges)
            {
                WillDelete = false;
                setProps = 0;
            }

            if (!IsPropertyModified(FormLogicRuleProperties.BoundColumn))
                boundCol = info.boundCol;
            if (!IsPropertyModified(FormLogicRuleProperties.BoundTable))
                boundTable = info.boundTable;
            if (!IsPropertyModified(FormLogicRuleProperties.SortColumn))
                sortCol = info.sortCol;
            if (!IsPropertyModified(FormLogicRuleProperties.SortOrder))
                sortDir = info.sortDir;
            if (!IsPropertyModified(FormLogicRuleProperties.Validate))
                validate = info.validate;
            if (!IsPropertyModified(FormLogicRuleProperties.Required))
                required = info.required;
            if (!IsPropertyModified(FormLogicRuleProperties.Queries))
                queries = info.queries;
            if (!IsPropertyModified(FormLogicRuleProperties.ParentFields))
                parentIds = info.parentIds;
            if (!IsPropertyModified(FormLogicRuleProperties.FieldId))
                fieldId = info.fieldId;
            if (!IsPropertyModified(FormLogicRuleProperties.TemplateId))
                psetId = info.psetId;

            // Always taken from the server copy, whichever queries were kept above.
            isSimple = info.IsSimple;

            // ClearPending runs only when nothing local remains to save.
            if (!WillDelete && setProps == 0)
            {
                ClearPending();
            }
        }

        /// <summary>
        /// A pending delete takes priority over any other changes. After a delete the rule counts
        /// as new again, so a later Save of it passes IsNew as true to SaveToServer. With nothing
        /// to do, the method returns without calling ClearPending.
        /// </summary>
        public override void Save()
        {
            if (!IsConnected)
                throw new NoConnectionException();

            if (WillDelete)
            {
                FormLogicRule.DeleteFromServer(GetUri(), Session);
                WillDelete = false;
                isNew = true;
                setProps = 0;
            }
            else if (IsNew || IsModified)
            {
                FormLogicRule.SaveToServer(this, GetUri(), IsNew, Session);
                isNew = false;
                setProps = 0;
            }
            else
                return;

            ClearPending();
        }

        /// <summary>
        /// Both identifiers must be positive before any server call.
        /// </summary>
        private HttpUrl GetUri()
        {
            if (TemplateId > 0 && FieldId > 0)
                return FormLogicRule.GetUri(TemplateId, FieldId);
            else
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
        }

        /// <summary>
        /// Reads the psetid and propid attributes first, then lets pset_id and prop_id child
        /// elements override them. The loop stops on the formlogicrule end tag without consuming
        /// it.
        /// </summary>
        internal void FromXml(XmlReader reader)
        {
            psetId = XmlConvert.ToInt32(reader.GetAttribute("psetid") ?? "0");
            fieldId = XmlConvert.ToInt32(reader.GetAttribute("propid") ?? "0");
            if (!reader.IsEmptyElement)
            {
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.EndElement
                        && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"
                        && reader.LocalName == "formlogicrule")
                        break;

                    if (reader.NodeType == XmlNodeType.Element
                        && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                    {
                        switch (reader.LocalName)
                        {
                            case "pset_id":
                                psetId = XmlConvert.ToInt32(reader.ReadString());
                                break;
                            case "prop_id":
                                fieldId = XmlConvert.ToInt32(reader.ReadString());
                                break;
                            case "bound_column":
                                boundCol = reader.ReadString();
                                break;
                            case "lfe-tblId":
                                boundTable = XmlConvert.ToInt32(reader.ReadString());
                                break;
                            case "sort_column":
                                sortCol = reader.ReadString();
                                break;
                            case "sortasc":
                                // Only "1" means ascending; any other text, including an empty
                                // element, means descending.
                                sortDir = (reader.ReadString() == "1")
                                    ? SortDirection.Ascending
                                    : SortDirection.Descending;
                                break;
                            case "validate":
                                validate = reader.ReadString() == "1";
                                break;
                            case "value_required":
                                // Unlike the other flags, anything but "0" counts as true.
                                required = reader.ReadString() != "0";
                                break;
                            case "query_list":
                                QueryListFromXml(reader);
                                break;
                            case "parent_list":
                                ParentListFromXml(reader);
                                break;
                        }
                    }
                    reader.Read();
                }
            }
            // The IsSimple setter overwrites required, so the parsed value is saved and restored
            // for a simple rule. For a rule with queries, required stays false and the bound and
            // sort values are cleared. Example: a simple rule with value_required "0" ends with
            // required false, not the true forced by the setter. Setting IsSimple here flags
            // nothing.
            bool parsedRequired = required;
            IsSimple = (queries == null || queries.Count == 0);
            if (isSimple)
                required = parsedRequired;
        }

        /// <summary>
        /// Replaces any earlier list, so an empty element yields an empty list. It returns on the
        /// parent_list end tag, leaving the reader there for the caller's Read.
        /// </summary>
        private void ParentListFromXml(XmlReader reader)
        {
            parentIds = new List<int>();
            if (reader.IsEmptyElement)
                return;

            while (!reader.EOF)
            {
                if (reader.LocalName == "parent_list"
                    && reader.NodeType == XmlNodeType.EndElement
                    && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                    return;

                if (reader.LocalName == "parent_prop_id"
                    && reader.NodeType == XmlNodeType.Element
                    && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                { parentIds.Add(XmlConvert.ToInt32(reader.ReadString())); }
                reader.Read();
            }
        }

        private void QueryListFromXml(XmlReader reader)
        {
            // Same pattern as ParentListFromXml, handing each form_logic_query element to
            // FormLogicQuery.FromXml.
            queries = new List<FormLogicQuery>();
            if (reader.IsEmptyElement)
                return;

            while (!reader.EOF)
            {
                if (reader.LocalName == "query_list"
                    && reader.NodeType == XmlNodeType.EndElement
                    && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                    return;

                if (reader.LocalName == "form_logic_query"
                    && reader.NodeType == XmlNodeType.Element
                    && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                    queries.Add(FormLogicQuery.FromXml(reader));

                reader.Read();
            }
        }

        /// <summary>
        /// Writes only flagged properties, with booleans as "T" or "F". Required, sort, bound and
        /// parent values are written only for a simple rule. template_id and template_field_id are
        /// always written, and queries and validate are written whether or not the rule is simple.
        /// </summary>
        internal void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("LF", "formlogicrule", "http://obnevio.com/namespaces/cr/");
            if (IsPropertyModified(FormLogicRuleProperties.Required) && IsSimple)
                writer.WriteElementString("LF", "value_required", "http://obnevio.com/namespaces/cr/", required ? "T" : "F");
            if (IsPropertyModified(FormLogicRuleProperties.SortOrder) && IsSimple)
                writer.WriteElementString("LF", "sortasc", "http://obnevio.com/namespaces/cr/", sortDir == SortDirection.Ascending ? "T" : "F");
            if (IsPropertyModified(FormLogicRuleProperties.BoundColumn) && IsSimple)
                writer.WriteElementString("LF", "bound_column", "http://obnevio.com/namespaces/cr/", boundCol);
            if (IsPropertyModified(FormLogicRuleProperties.BoundTable) && IsSimple)
                writer.WriteElementString("LF", "lfe-tblId", "http://obnevio.com/namespaces/cr/", boundTable.ToString(CultureInfo.InvariantCulture));
            if (IsPropertyModified(FormLogicRuleProperties.SortColumn) && IsSimple)
                writer.WriteElementString("LF", "sort_column", "http://obnevio.com/namespaces/cr/", sortCol);
            writer.WriteElementString("LF", "template_id", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(TemplateId));
            writer.WriteElementString("LF", "template_field_id", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(FieldId));
            // An empty parent_list element is written when the list is flagged but null or empty.
            if (IsPropertyModified(FormLogicRuleProperties.ParentFields) && IsSimple)
            {
                writer.WriteStartElement("LF", "parent_list", "http://obnevio.com/namespaces/cr/");
                if (parentIds != null)
                    foreach (int parentId in parentIds)
                        writer.WriteElementString("LF", "parent_prop_id", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(parentId));
                writer.WriteEndElement();
            }
            if (IsPropertyModified(FormLogicRuleProperties.Queries))
            {
                writer.WriteStartElement("LF", "query_list", "http://obnevio.com/namespaces/cr/");
                if (queries != null)
                    foreach (FormLogicQuery query in queries)
                    {
                        // Queries without text are skipped, and a null condition is written as an
                        // empty element.
                        if (!String.IsNullOrEmpty(query.Query))
                        {
                            writer.WriteStartElement("LF", "form_logic_query", "http://obnevio.com/namespaces/cr/");
                            writer.WriteElementString("LF", "query_text", "http://obnevio.com/namespaces/cr/", query.Query);
                            writer.WriteElementString("LF", "query_condition", "http://obnevio.com/namespaces/cr/", query.Condition ?? "");
                            writer.WriteElementString("LF", "value_required", "http://obnevio.com/namespaces/cr/", query.ValueRequired ? "T" : "F");
                            writer.WriteEndElement();
                        }
                    }
                writer.WriteEndElement();
            }
            if (IsPropertyModified(FormLogicRuleProperties.Validate))
                writer.WriteElementString("LF", "validate", "http://obnevio.com/namespaces/cr/", validate ? "T" : "F");
            writer.WriteEndElement();
        }

        /// <summary>
        /// Records the bit and marks the object as pending through the base class.
        /// </summary>
        private void NoteModification(FormLogicRuleProperties property)
        {
            setProps |= property;
            SetPending();
        }
        private bool IsPropertyModified(FormLogicRuleProperties property)
        {
            return (setProps & property) != 0;
        }
    }
}
