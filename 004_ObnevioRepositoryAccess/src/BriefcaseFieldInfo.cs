using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Contains information about a field defined for a briefcase. 
    /// </summary>
    [Serializable]
    public sealed class BriefcaseFieldInfo : FieldInfo
    {
        /// <summary>
        /// Gets matching information from one field to another.
        /// </summary>
        public FieldInfo MatchField { get; internal set; }

        /// <summary>
        /// New briefcase fields start with the Create strategy.
        /// </summary>
        BriefcaseFieldMatchStrategy match = BriefcaseFieldMatchStrategy.Create;
        /// <summary>
        /// Gets and sets the matching information of the briefcase field.
        /// </summary>
        public BriefcaseFieldMatchStrategy MatchStrategy
        {
            get { return this.match; }
            set { this.match = value; }
        }

        List<int> validMatches = new List<int>();
        /// <summary>
        /// Gets the list of field IDs that are available to match this briefcase field to.
        /// A field in this list will not be available if that field is the matching field
        /// of another briefcase field, if that field type cannot be converted to the
        /// type of this field (see Convert), or if that field/this field is listable.
        /// This list will be empty if the match strategy of this field is not Match.
        /// </summary>
        public ICollection<int> ValidMatches
        {
            get { return validMatches; }
        }

        /// <summary>
        /// Gets the briefcase's unique identifier.
        /// </summary>
        public int BriefcaseId
        {
            get { return this.briefcaseId; }
        }

        /// <summary>
        /// Gets and sets the name of the briefcase field.
        /// </summary>
        public override string Name
        {
            get
            {
                return base.Name;
            }

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException(Obnevio.RepositoryAccess.Properties.Resources.EIC_INVALID_NAME, "value");
                }

                // Renaming resets the strategy to Create, but MatchField keeps its value.
                if (name != value)
                {
                    name = value;
                    this.match = BriefcaseFieldMatchStrategy.Create;
                }
            }
        }

        internal BriefcaseFieldInfo(string fieldName, Session session)
            : base(session)
        {
            this.name = fieldName;
        }

        /// <summary>
        /// Parses root element of briefcase field xml
        /// </summary>
        /// <param name="reader">The xml reader to parse the property from</param>
        protected override void ParseMoreProperties(XmlReader reader)
        {
            // A positive realid loads that field as MatchField. Otherwise the strategy is set to
            // Create, whatever action was given.
            if (reader.LocalName == "defaultmapping")
            {
                int realid = GetPropMapping(reader, ref this.match);
                if (realid > 0)
                {
                    FieldInfo fieldMatch = Field.GetInfo(realid, this.Session);
                    this.MatchField = fieldMatch;
                }
                else
                {
                    this.match = BriefcaseFieldMatchStrategy.Create;
                }
            }
            else if (reader.LocalName == "matchingprops")
            {
                // The list is replaced, not merged, each time matchingprops is parsed.
                validMatches.Clear();
                if (!reader.IsEmptyElement)
                {
                    // Walks the children up to the closing matchingprops element. Other nodes are
                    // skipped whole, so their descendants are never read as props. A prop without
                    // an id is ignored.
                    while (!reader.EOF)
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
                        {
                            if (reader.LocalName == "prop")
                            {
                                string idstr = reader.GetAttribute("id");
                                if (!String.IsNullOrEmpty(idstr))
                                {
                                    // Parsed with the invariant culture, so "42" gives 42. A
                                    // non-integer id throws FormatException.
                                    int id = Int32.Parse(idstr, NumberStyles.Integer, CultureInfo.InvariantCulture);
                                    validMatches.Add(id);
                                }
                            }
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == XmlUtil.LfNamespace && reader.LocalName == "matchingprops")
                        {
                            break;
                        }
                        else
                        {
                            reader.Skip();
                            continue;
                        }

                        reader.Read();
                    }
                }
            }
        }

        internal static int GetPropMapping(XmlReader reader, ref BriefcaseFieldMatchStrategy matchStrategy)
        {
            string action = reader.GetAttribute("action");
            // A missing or empty action means no default mapping. The method returns 0 and leaves
            // matchStrategy unchanged.
            if (String.IsNullOrEmpty(action))
            {
                return 0; //No default mapping
            }

            // An absent realid counts as 0.
            string realidstr = reader.GetAttribute("realid") ?? "0";
            int realid = Int32.Parse(realidstr, NumberStyles.Integer, CultureInfo.InvariantCulture);

            matchStrategy = StringToStrategy(action);
            return realid;
        }

        /// <summary>
        /// Matching ignores case, so "IGNOREDOC" gives IgnoreEntry. Any unknown action maps to
        /// IgnoreField.
        /// </summary>
        internal static BriefcaseFieldMatchStrategy StringToStrategy(string action)
        {
            if (String.Equals("createprop", action, StringComparison.OrdinalIgnoreCase))
            {
                return BriefcaseFieldMatchStrategy.Create;
            }
            else if (String.Equals("ignoreprop", action, StringComparison.OrdinalIgnoreCase))
            {
                return BriefcaseFieldMatchStrategy.IgnoreField;
            }
            else if (String.Equals("ignoredoc", action, StringComparison.OrdinalIgnoreCase))
            {
                return BriefcaseFieldMatchStrategy.IgnoreEntry;
            }
            else if (String.Equals("ignoreallfielddata", action, StringComparison.OrdinalIgnoreCase))
            {
                return BriefcaseFieldMatchStrategy.IgnoreAllFieldData;
            }
            else if (String.Equals("match", action, StringComparison.OrdinalIgnoreCase))
            {
                return BriefcaseFieldMatchStrategy.Match;
            }
            else if (String.Equals("followpropset", action, StringComparison.OrdinalIgnoreCase))
            {
                return BriefcaseFieldMatchStrategy.FollowTemplate;
            }
            return BriefcaseFieldMatchStrategy.IgnoreField;
        }
    }
}
