/*
 * Builds an in-memory XML table of tags under a "tags" root, holding one "tag" element per tag
 * with a sequential tag_id. Load reads tag definitions from the table manager's root element and
 * copies each named one the manager does not already report. While copying, it renames attributes
 * and turns watermark positions into numbers. InsertItem appends a tag taken from a TagInfo. Both
 * paths share the tagId counter, so ids follow one sequence whatever order they run in.
 */
using System;
using System.Globalization;
using System.Xml;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    internal class TagTable : Table
    {
        /// <summary>
        /// Next id to hand out. It starts at 1 and is incremented only after an element is
        /// appended.
        /// </summary>
        int tagId;

        public TagTable(TableManager tableManager, string name) : base(tableManager, name)
        {
            // The declaration is appended before the root element, so the document begins with it.
            content.AppendChild(content.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement root = CreateElement("tags");
            AddAttribute(root, null, "version", "version", "1.0");
            content.AppendChild(root);
            tagId = 1;
        }

        public override void Load()
        {
            XmlElement root = tableManager.GetRootElement();
            XmlNode tagsNode = tableManager.SelectSingleNode(root, "child::LF:tags");
            if (tagsNode != null)
            {
                XmlNodeList tagDefs = tableManager.SelectNodes(tagsNode, "child::LF:tag");
                foreach (XmlNode tagDef in tagDefs)
                {
                    if (tagDef.Attributes["name"] != null)
                    {
                        string tagName = tagDef.Attributes["name"].Value;
                        if (!string.IsNullOrEmpty(tagName)) {
                            // Only names for which ContainsTag returns zero or less are copied.
                            // Other names are skipped and use up no id.
                            if (tableManager.ContainsTag(tagName) <= 0)
                            {
                                XmlElement tagDefElem = (XmlElement)tagDef;
                                // XmlConvert.ToBoolean accepts "true", "false", "1" or "0". A
                                // missing is_secure gives an empty string from GetAttribute, which
                                // makes ToBoolean throw FormatException and stops Load.
                                bool isSecure = XmlConvert.ToBoolean(tagDefElem.GetAttribute("is_secure"));
                                XmlElement tagElem = CreateElement("tag");
                                AddAttribute(tagElem, "tag_id", XmlConvert.ToString(tagId));
                                AddAttribute(tagElem, tagDef.Attributes, "name", "tag_name", "");
                                AddAttribute(tagElem, tagDef.Attributes, "description", "tag_descrip", "");
                                AddAttribute(tagElem, tagDef.Attributes, "is_secure", "is_secure", false);
                                // ds_assigned is the inverse of is_secure, so secure tags load as
                                // unassigned and all others as assigned.
                                AddAttribute(tagElem, "ds_assigned", isSecure ? "false" : "true");
                                // Watermark attributes are written only when watermark_text
                                // exists. A missing position stays null and falls back to Left or
                                // Top in the converters, while angle and size default to "-1".
                                if (tagDef.Attributes["watermark_text"] != null) {
                                    string posX = tagDef.Attributes["watermark_x_position"] != null ? tagDef.Attributes["watermark_x_position"].Value : null;
                                    string posY = tagDef.Attributes["watermark_y_position"] != null ? tagDef.Attributes["watermark_y_position"].Value : null;
                                    AddAttribute(tagElem, "wm_x", XmlConvert.ToString(WatermarkXPositionFromString(posX)));
                                    AddAttribute(tagElem, "wm_y", XmlConvert.ToString(WatermarkYPositionFromString(posY)));
                                    AddAttribute(tagElem, tagDef.Attributes, "watermark_text", "wm_text", "");
                                    AddAttribute(tagElem, tagDef.Attributes, "watermark_angle", "wm_angle", "-1");
                                    AddAttribute(tagElem, tagDef.Attributes, "watermark_size", "wm_size", "-1");
                                    AddAttribute(tagElem, tagDef.Attributes, "watermark_required", "wm_required", false);
                                }
                                content.DocumentElement.AppendChild(tagElem);
                                tagId++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Add a tag entry into the Tag Table.
        /// </summary>
        /// <param name="tag">The tag info which contains the tag name and description.</param>
        /// <param name="assigned">Whether the tag is marked as assigned.</param>
        /// <returns>Returns the tag id of the tag being inserted.</returns>
        public int InsertItem(TagInfo tag, bool assigned)
        {
            // Here is_secure and wm_required are written as "1" or "0", but ds_assigned comes from
            // XmlConvert and so reads "true" or "false".
            XmlNode headNode = content.DocumentElement;
            XmlElement newItem = CreateElement("tag");
            AddAttribute(newItem, "tag_id", XmlConvert.ToString(tagId));
            AddAttribute(newItem, "tag_name", tag.Name);
            AddAttribute(newItem, "tag_descrip", tag.Description ?? "");
            AddAttribute(newItem, "is_secure", tag.IsSecure ? "1" : "0");
            AddAttribute(newItem, "ds_assigned", XmlConvert.ToString(assigned));
            // Watermark fields are added only for non-empty text. DSUtil splits the single
            // position into x and y values, and the invariant culture keeps the numbers
            // independent of locale.
            if (!string.IsNullOrEmpty(tag.WatermarkText)) {
                AddAttribute(newItem, "wm_text", tag.WatermarkText);
                DSUtil.ConvertFromWMPosition(tag.WatermarkPosition, out int posX, out int posY);
                AddAttribute(newItem, "wm_x", posX.ToString(CultureInfo.InvariantCulture));
                AddAttribute(newItem, "wm_y", posY.ToString(CultureInfo.InvariantCulture));
                AddAttribute(newItem, "wm_angle", tag.WatermarkRotationAngle.ToString(CultureInfo.InvariantCulture));
                AddAttribute(newItem, "wm_size", tag.WatermarkTextSize.ToString(CultureInfo.InvariantCulture));
                AddAttribute(newItem, "wm_required", tag.IsWatermarkMandatory ? "1" : "0");
            }
            headNode.AppendChild(newItem);
            // Post-increment returns the id just written. For example, on a table where Load added
            // nothing, the first insert returns 1 and leaves tagId at 2.
            return tagId++;
        }

        /// <summary>
        /// Convert a watermark X position string into its corresponding value.
        /// </summary>
        /// <param name="str">Watermark X position string.</param>
        /// <returns>Corresponding value.</returns>
        private static int WatermarkXPositionFromString(string str) {
            // Matching is exact and case-sensitive, so "Right", an unknown word or null all fall
            // through to Left.
            switch (str) {
                case "left":
                    return (int)WatermarkXPosition.Left;

                case "center":
                    return (int)WatermarkXPosition.Center;

                case "right":
                    return (int)WatermarkXPosition.Right;
            }

            return (int)WatermarkXPosition.Left;
        }

        /// <summary>
        /// Convert a watermark Y position string into its corresponding value.
        /// </summary>
        /// <param name="str">Watermark Y position string.</param>
        /// <returns>Corresponding value.</returns>
        private static int WatermarkYPositionFromString(string str) {
            // The same exact matching applies here, and any unmatched value, including null,
            // yields Top.
            switch (str)
            {
                case "top":
                    return (int)WatermarkYPosition.Top;

                case "center":
                    return (int)WatermarkYPosition.Center;

                case "bottom":
                    return (int)WatermarkYPosition.Bottom;
            }

            return (int)WatermarkYPosition.Top;
        }
    }
}
