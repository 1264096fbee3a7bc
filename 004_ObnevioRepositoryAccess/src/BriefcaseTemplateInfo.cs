using System;

using System.Collections.Generic;


using System.Collections.ObjectModel;



namespace Obnevio.RepositoryAccess

{
    /// <summary>

    /// BriefcaseTemplateInfo provides access to the name,  and match strategy for template that is

    /// required for a briefcase entry. Call <see cref="LfTemplateRepository.GetBriefcaseTemplateInfo(int)"/>

    /// to get back a <see cref="BriefcaseTemplateInfo"/>  for the briefcase entry requirement. 

    /// </summary>

    public sealed class BriefcaseTemplateInfo : TemplateInfo

    {

        private List<TemplateInfo> matchTemplates = new List<TemplateInfo>();

        private List<BriefcaseFieldInfo> brFields = new List<BriefcaseFieldInfo>();

        private BriefcaseFieldMatchStrategy match;



        /// <summary>

        /// Gets the ID of the briefcase entry requirement.

        /// </summary>

        public int BriefcaseId { get; internal set; }



        /// <summary>

        /// Gets the name of the briefcase entry requirement template.

        /// </summary>

        public override string Name

        {

            get

            {

                return base.Name;

            }

            set

            {

                if (String.IsNullOrEmpty(value))

                {

                    throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "value");

                }

                if (this.name != value)

                {

                    this.name = value;

                    // A changed name no longer names the matched repository template, so the
                    // filing strategy falls back to Create. Setting the same name keeps the
                    // current strategy.
                    this.match = BriefcaseFieldMatchStrategy.Create;

                }

            }

        }

        

        /// <summary>

        /// Gets the template that will be matched for the briefcase entry requirement.

        /// If there is only one option, then this is the template instance that corresponds to

        /// <see cref="TemplateInfo.Name"/> of this instance. If there are multiple template options 

        /// (<see cref="GetValidMatches()"/>) then this can return null.

        /// </summary>

        public TemplateInfo MatchTemplate { get; internal set; }



        /// <summary>

        /// Gets or sets the strategy for how the entries from the briefcase will be filed into

        /// the repository.

        /// </summary>

        public BriefcaseFieldMatchStrategy MatchStrategy

        {

            get { return match; }

            set { match = value; }

        }



        /// <summary>

        /// Gets the field definitions that will be required by the briefcase entry requirement.

        /// </summary>

        public IList<BriefcaseFieldInfo> BriefcaseFields

        {

            get

            {

                // Returns the internal list itself, so callers' changes alter the fields used for
                // matching.
                return brFields;

            }

        }



        internal BriefcaseTemplateInfo(string pset, Session session)

            : base(session)

        {

            // Assigns the field directly, so the name is not validated and the match strategy is
            // not reset to Create.
            this.name = pset;

        }





        /// <summary>

        /// Gets the templates from the repository which match the briefcase entry requirement format.

        /// </summary>

        /// <returns>returns a read only collection of template matches.</returns>

        public ReadOnlyCollection<TemplateInfo> GetValidMatches()

        {

            // The wrapper is read-only but still reflects later calls to SetMatchTemplates.
            return this.matchTemplates.AsReadOnly();

        }



        /// <summary>
        /// Copies the entries into this instance's own list, so later changes to the caller's list
        /// do not affect it.
        /// </summary>
        internal void SetMatchFields(List<BriefcaseFieldInfo> brFields)

        {

            this.brFields.Clear();



            foreach (BriefcaseFieldInfo brField in brFields)

            {

                this.brFields.Add(brField);

            }

        }



        internal void SetMatchTemplates(List<TemplateInfo> matchDbTemplates, bool filterMatches)

        {

            if (matchDbTemplates == null)

            {

                throw new ArgumentNullException("matchDbTemplates");

            }



            this.matchTemplates.Clear();



            foreach (TemplateInfo template in matchDbTemplates)

            {

                // When filterMatches is false, every supplied template is kept without checking
                // its fields.
                if (!filterMatches || this.IsValidMatch(template))

                {

                    this.matchTemplates.Add(template);



                    // This name comparison is case-sensitive, unlike the field comparison. If
                    // several templates share the name, the last one wins.
                    if (template.Name == this.Name)

                    {

                        this.MatchTemplate = template;

                    }

                }

            }

        }



        private bool IsValidMatch(TemplateInfo tinfo)

        {

            // A differing field count rules out a match before any names are gathered.
            if (this.brFields.Count != tinfo.FieldCount)

            {

                return false;

            }



            // With no required fields, only a template that also reports zero fields reaches here,
            // and it matches.
            if (this.brFields.Count == 0)

            {

                return true;

            }

            List<string> fieldnames = new List<string>();



            foreach (FieldInfo f in tinfo.Fields)

            {

                fieldnames.Add(f.Name);

            }



            List<string> brfieldnames = new List<string>(this.brFields.Count);

            foreach (BriefcaseFieldInfo br in brFields)

            {

                brfieldnames.Add(br.Name);

            }



            // Sorting both lists lets field sets be compared position by position regardless of
            // declared order. For example, template fields "Date", "amount" and requirement fields
            // "Amount", "date" both pair up and match.
            fieldnames.Sort();

            brfieldnames.Sort();



            // Equal counts were checked above, so both lists have the same length and indexing
            // brfieldnames is in range.
            for (int i = 0; i < fieldnames.Count; i++)

            {

                if (!String.Equals(fieldnames[i], brfieldnames[i], StringComparison.OrdinalIgnoreCase))

                {

                    return false;

                }

            }



            return true;

        }

    }

}
