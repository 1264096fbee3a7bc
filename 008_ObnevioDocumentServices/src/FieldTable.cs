/*
 * Converts the field and template definitions of a volume backup into a "props" document of "prop"
 * and "pset" elements. Load reads the source tree held by the table manager: first each usable
 * field becomes a prop, then each named template becomes a pset that lists its field names. The
 * InsertItem overloads build the same elements from live field and template objects instead. Both
 * paths write into the one document created in the constructor. Unnamed, untyped or unknown-typed
 * source fields are dropped silently, while template fields that cannot be resolved raise a
 * warning.
 */
using System;
using System.Globalization;
using System.Xml;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Represents the field and template definitions in the volume backup file.
    /// </summary>
    internal class FieldTable : Table
    {
        /// <summary>
        /// Starts the document with a UTF-8 declaration and an empty root that every later prop and
        /// pset is attached to; passing null attributes makes the copy helper write its default, so
        /// the root gets version="1.0".
        /// </summary>
        public FieldTable(TableManager tableManager, string name)
            : base(tableManager, name)
        {
            content.AppendChild(content.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement root = CreateElement("props");
            AddAttribute(root, null, "version", "version", "1.0");
            content.AppendChild(root);
        }

        /// <summary>
        /// Fields are read before templates, so in the output the field props come ahead of the
        /// psets that refer to them.
        /// </summary>
        public override void Load()
        {
            FieldsFromXml();
            TemplatesFromXml();
        }

        /// <summary>
        /// Turns each named source template into a pset holding one prop per field name. The pset
        /// is appended even when every one of its fields is skipped, so an empty pset can be
        /// written.
        /// </summary>
        private void TemplatesFromXml()
        {
            XmlElement sourceRoot = tableManager.GetRootElement();
            XmlNode templatesNode = tableManager.SelectSingleNode(sourceRoot, "child::LF:templates");
            XmlElement root = content.DocumentElement;
            if (templatesNode == null)
            {
                return;
            }

            XmlNodeList templateNodes = tableManager.SelectNodes(templatesNode, "child::LF:template");
            foreach (XmlNode templateNode in templateNodes)
            {
                XmlAttribute nameAttr = templateNode.Attributes["name"];
                // A missing or empty name skips the whole template, field names included, with no
                // warning.
                if (nameAttr == null || String.IsNullOrEmpty(nameAttr.Value))
                {
                    continue;
                }

                XmlElement pset = CreateElement("pset");
                AddAttribute(pset, "name", templateNode.Attributes["name"].Value);
                // on_conflict is copied as ds_on_conflict and defaults to merge only when absent;
                // a present but empty value is copied as empty.
                AddAttribute(pset, templateNode.Attributes, "on_conflict", "ds_on_conflict", "merge");
                AddAttribute(pset, templateNode.Attributes, "description", "description", "");

                XmlNodeList fieldNameNodes = tableManager.SelectNodes(templateNode, "child::LF:fieldname");
                foreach (XmlNode fieldNameNode in fieldNameNodes)
                {
                    if (fieldNameNode.InnerText == null)
                    {
                        continue;
                    }

                    string fieldName = fieldNameNode.InnerText;
                    try
                    {
                        // A field the table manager does not report is created through
                        // InsertField, and the name it returns replaces the source text; an empty
                        // result is reported as a missing field.
                        if (!tableManager.ContainsField(fieldNameNode.InnerText))
                        {
                            fieldName = tableManager.InsertField(fieldNameNode.InnerText);
                        }
                        if (String.IsNullOrEmpty(fieldName))
                        {
                            IssueWarning(fieldNameNode, Properties.Resources.ERR_IMPENG_MISSING_FIELD, null);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception while checking or creating the field costs only this
                        // field: it is reported with the exception and the template keeps its
                        // other fields.
                        IssueWarning(fieldNameNode, Properties.Resources.ERR_IMPENG_INVALID_PSET_FIELD, ex);
                        continue;
                    }

                    XmlElement prop = CreateElement("prop");
                    prop.InnerText = fieldName;
                    pset.AppendChild(prop);
                }

                root.AppendChild(pset);
            }
        }

        /// <summary>
        /// Turns each source field into a prop carrying a one-letter type code, a flags bitmask and
        /// copied attributes, plus a nested list of values for list fields.
        /// </summary>
        private void FieldsFromXml()
        {
            XmlElement sourceRoot = tableManager.GetRootElement();
            XmlNode fieldsNode = tableManager.SelectSingleNode(sourceRoot, "child::LF:fields");
            XmlNode root = content.DocumentElement;
            if (fieldsNode == null)
            {
                return;
            }

            XmlNodeList fieldNodes = tableManager.SelectNodes(fieldsNode, "child::LF:field");
            foreach (XmlNode fieldNode in fieldNodes)
            {
                XmlAttribute nameAttr = fieldNode.Attributes["name"];
                if (nameAttr == null || String.IsNullOrEmpty(nameAttr.Value))
                {
                    continue;
                }

                // The prop is built before the type is checked; if the type is missing or unknown,
                // the element is discarded and never reaches the root.
                string fieldName = nameAttr.Value;
                XmlElement prop = CreateElement("prop");
                AddAttribute(prop, "name", fieldName);
                AddAttribute(prop, fieldNode.Attributes, "on_conflict", "ds_on_conflict", "merge");

                string type = "";
                XmlAttribute typeAttr = fieldNode.Attributes["type"];
                if (typeAttr == null || String.IsNullOrEmpty(typeAttr.Value))
                {
                    continue;
                }

                // Lower-casing first makes the match case-insensitive, so "DateTime" maps to A
                // just as "datetime" does.
                switch (typeAttr.Value.ToLowerInvariant())
                {
                    case "string":
                        type = "S";
                        break;
                    case "date":
                        type = "D";
                        break;
                    case "datetime":
                        type = "A";
                        break;
                    case "time":
                        type = "T";
                        break;
                    case "number":
                        type = "N";
                        break;
                    case "blob":
                        type = "B";
                        break;
                    case "list":
                        type = "L";
                        break;
                    case "short":
                        type = "H";
                        break;
                    case "long":
                        type = "I";
                        break;
                    default:
                        // Unknown field type, skip the field
                        continue;
                }

                AddAttribute(prop, "type", type);

                // Bit 1 marks a multivalued field and bit 2 a required one; for example
                // multivalued="true" with required="1" gives flags 3. A value XmlConvert cannot
                // read as a boolean, such as "yes", throws FormatException, which is not caught
                // here and ends the load.
                int flags = 0;
                XmlAttribute multiValuedAttr = fieldNode.Attributes["multivalued"];
                if (multiValuedAttr != null && !String.IsNullOrEmpty(multiValuedAttr.Value) && XmlConvert.ToBoolean(multiValuedAttr.Value))
                {
                    flags |= 1;
                }
                XmlAttribute requiredAttr = fieldNode.Attributes["required"];
                if (requiredAttr != null && !String.IsNullOrEmpty(requiredAttr.Value) && XmlConvert.ToBoolean(requiredAttr.Value))
                {
                    flags |= 2;
                }

                // Each source attribute is copied under its stored name, with a default when
                // absent, so a field with no length gets len="40". All default-value attributes
                // are written whatever the type, empty when the source lacks them.
                AddAttribute(prop, fieldNode.Attributes, "length", "len", "40");
                AddAttribute(prop, "flags", XmlConvert.ToString(flags));
                AddAttribute(prop, fieldNode.Attributes, "constraint", "condition", "");
                AddAttribute(prop, fieldNode.Attributes, "constraint_error", "conditionerr", "");
                AddAttribute(prop, fieldNode.Attributes, "description", "description", "");
                AddAttribute(prop, fieldNode.Attributes, "default_string", "defstr", "");
                AddAttribute(prop, fieldNode.Attributes, "default_number", "defnum", "");
                AddAttribute(prop, fieldNode.Attributes, "default_datetime", "defdate", "");
                AddAttribute(prop, fieldNode.Attributes, "default_time", "deftime", "");
                AddAttribute(prop, fieldNode.Attributes, "default_blob", "defblob", "");

                // A list child is accepted only on a list field; on any other type the whole field
                // is skipped. A list-type field without the child still gets a prop, just with no
                // list element.
                XmlNode listNode = tableManager.SelectSingleNode(fieldNode, "child::LF:list");
                if (listNode != null)
                {
                    if (type != "L")
                    {
                        continue;
                    }

                    XmlElement list = CreateElement("list");
                    XmlNodeList listValueNodes = tableManager.SelectNodes(listNode, "child::LF:list_value");
                    foreach (XmlNode listValueNode in listValueNodes)
                    {
                        XmlElement value = CreateElement("v");
                        value.InnerText = listValueNode.InnerText;
                        list.AppendChild(value);
                    }
                    prop.AppendChild(list);
                }

                root.AppendChild(prop);
            }
        }

        /// <summary>
        /// Builds a prop from a live field object. The type code and default value come from
        /// Field's converters, and only the one default attribute matching the type is written; for
        /// example a LongInteger field gets defnum and no defstr or defdate.
        /// </summary>
        public void InsertItem(FieldInfo field)
        {
            XmlNode root = content.DocumentElement;
            XmlElement prop = CreateElement("prop");
            AddAttribute(prop, "name", field.Name);
            AddAttribute(prop, "type", Field.TypeToString(field.FieldType));
            AddAttribute(prop, "len", field.Length.ToString(CultureInfo.InvariantCulture));
            AddAttribute(prop, "flags", field.Flags.ToString(CultureInfo.InvariantCulture));
            AddAttribute(prop, "condition", field.Constraint);
            AddAttribute(prop, "conditionerr", field.ConstraintError);
            AddAttribute(prop, "description", field.Description);
            AddAttribute(prop, "ds_on_conflict", "merge");

            // Stays empty for any type outside the switch, which leaves the prop with no default
            // attribute.
            string defaultAttrName = "";
            switch (field.FieldType)
            {
                case FieldType.List:
                case FieldType.String:
                    defaultAttrName = "defstr";
                    break;
                case FieldType.ShortInteger:
                case FieldType.LongInteger:
                case FieldType.Number:
                    defaultAttrName = "defnum";
                    break;
                case FieldType.DateTime:
                case FieldType.Date:
                    defaultAttrName = "defdate";
                    break;
                case FieldType.Time:
                    defaultAttrName = "deftime";
                    break;
                case FieldType.Blob:
                    defaultAttrName = "defblob";
                    break;
            }

            if (!String.IsNullOrEmpty(defaultAttrName))
            {
                AddAttribute(prop, defaultAttrName, Field.ValueToString(field.DefaultValue));
            }

            if (field.FieldType == FieldType.List)
            {
                XmlElement list = CreateElement("list");
                foreach (string item in field.GetItemList())
                {
                    XmlElement value = CreateElement("v");
                    value.InnerText = item;
                    list.AppendChild(value);
                }
                prop.AppendChild(list);
            }

            // Prepending keeps field props at the start of the root, ahead of psets that are
            // appended.
            root.PrependChild(prop);
        }

        /// <summary>
        /// Builds a pset from a live template. A field the table manager does not report is first
        /// written as its own prop through InsertItem(FieldInfo), then referenced by name.
        /// </summary>
        public void InsertItem(TemplateInfo template)
        {
            XmlNode root = content.DocumentElement;
            XmlElement pset = CreateElement("pset");
            AddAttribute(pset, "name", template.Name);
            AddAttribute(pset, "description", template.Description);
            AddAttribute(pset, "ds_on_conflict", "merge");

            foreach (FieldInfo fieldInfo in template.Fields)
            {
                // Refresh is called before the name is read and before the field may be written
                // out as a definition.
                fieldInfo.Refresh(false);
                string fieldName = fieldInfo.Name;
                if (!tableManager.ContainsField(fieldName))
                {
                    InsertItem(fieldInfo);
                }

                XmlElement prop = CreateElement("prop");
                prop.InnerText = fieldInfo.Name;
                pset.AppendChild(prop);
            }

            root.AppendChild(pset);
        }
    }
}
