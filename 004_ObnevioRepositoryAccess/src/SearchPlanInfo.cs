using System;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Activity;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Stores the properties of a Obnevio search plan.
    /// </summary>
    public sealed class SearchPlanInfo : ObnevioObject
    {
        [Flags]
        private enum SearchPlanProperties
        {
            /// <summary>
            /// Id is excluded from AllWritable because only the server assigns it.
            /// </summary>
            Id          = 0x01,
            Name        = 0x02,
            Disabled    = 0x04,
            SearchSyntax  = 0x08,

            AllWritable = Name | Disabled | SearchSyntax,
            All = Id | AllWritable
        }

        private string name;
        private string plan;
        private string searchSyntax;
        private bool isDisabled;

        [NonSerialized]
        private SearchPlanProperties setProps;

        public override bool IsModified
        {
            get
            {
                return setProps != 0;
            }
        }

        public override bool IsNew
        {
            get
            {
                // As with external tables, a changed name cannot identify a server record, so the
                // plan still counts as new.
                return Id == 0 && (string.IsNullOrEmpty(name) || IsPropertyModified(SearchPlanProperties.Name));
            }
        }

                /// <summary>
        /// The search plan ID. This is zero until the client retrieves the search plan from the server using
        /// the <see cref="Repository.SearchPlans"/> property.
        /// </summary>
        public int Id
        {
            get; private set;
        }

        /// <summary>
        /// The name of the search plan.
        /// </summary>
        public string Name
        {
            set
            {
                // A name can never be null or empty, so GetUri always has a name to fall back on.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "value");
                }
                if (value != name)
                {
                    name = value;
                    NoteModification(SearchPlanProperties.Name);
                }
            }
            get
            {
                return name;
            }
        }

        /// <summary>
        /// The search query, written in the search query syntax.
        /// </summary>
        public string SearchQuery
        {
            get
            {
                return searchSyntax;
            }
            set
            {
                // Null is rejected but an empty query is accepted.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != searchSyntax)
                {
                    searchSyntax = value;
                    NoteModification(SearchPlanProperties.SearchSyntax);
                }
            }
        }

        /// <summary>
        /// Whether the search plan should be enabled or disabled.
        /// </summary>
        public bool IsDisabled
        {
            get
            {
                return isDisabled;
            }
            set
            {
                if (value != isDisabled)
                {
                    isDisabled = value;
                    NoteModification(SearchPlanProperties.Disabled);
                }
            }
        }

        /// <summary>
        /// The execution plan of the search plan as reported by the server. It cannot be set by the client.
        /// </summary>
        public string ExecutionPlan
        {
            get
            {
                return plan;
            }
            set
            {
                // The execution plan is only ever filled from server XML or by the copy
                // constructor.
                throw new NotSupportedException();
            }
        }


        /// <summary>
        /// Creates a new SearchPlan object in memory, for passing to <see cref="Repository.SearchPlans"/>.
        /// </summary>
        public SearchPlanInfo() { }

        /// <summary>
        /// Creates a new SearchPlan object in memory, for passing to <see cref="Repository.SearchPlans"/>.
        /// </summary>
        /// <param name="session">If you do not set values in the constructor, this parameter is required.</param>
        public SearchPlanInfo(Session session)
            : base(session) { }

        /// <summary>
        /// Constructors which enable client to preset property values in the constructor itself, instead of setting (n) properties.
        /// </summary>
        internal SearchPlanInfo(int searchPlanId, Session session)
            : base(session)
        {
            Id = searchPlanId;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="source"></param>
        internal SearchPlanInfo(SearchPlanInfo source)
        {
            if (!string.IsNullOrEmpty(source.name))
            {
                this.Name = source.name;
            }
            // Going through the setter marks Disabled as changed only when the source is disabled,
            // since the field starts false.
            this.IsDisabled = source.isDisabled;
            if (!string.IsNullOrEmpty(source.searchSyntax))
            {
                this.SearchQuery = source.searchSyntax;
            }
            if (!string.IsNullOrEmpty(source.plan))
            {
                this.plan = source.plan;
            }
        }

        /// <summary>
        /// Mark the search plan object for deletion. This will occur the next time 
        /// <see cref="Session.Save"/> is called.
        /// </summary>
        public void Delete()
        {
            if (IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }
            WillDelete = true;
        }

        public override void Refresh(bool keepChanges)
        {
            if (IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            SearchPlanInfo info = new SearchPlanInfo(Id, Session);
            SearchPlan.GetFromServer(info, GetUri(), Session);

            if (!keepChanges)
            {
                WillDelete = false;
                setProps = 0;
            }

            if (!IsPropertyModified(SearchPlanProperties.Name))
            {
                name = info.name;
            }

            if (!IsPropertyModified(SearchPlanProperties.Disabled))
            {
                isDisabled = info.isDisabled;
            }

            if (!IsPropertyModified(SearchPlanProperties.SearchSyntax))
            {
                searchSyntax = info.searchSyntax;
            }

            Id = info.Id;
            // The execution plan is always replaced, because the client never edits it.
            plan = info.plan;

            if (!WillDelete && setProps == 0)
            {
                ClearPending();
            }
        }

        public override void Save()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }
            else if (WillDelete)
            {
                // Deletion goes through Template, not SearchPlan, using this plan's URI.
                Template.DeleteFromServer(this.GetUri(), this.Session);
                Id = 0;
                // Every flag is set after a delete so a later Refresh does not bring back server
                // values.
                setProps = SearchPlanProperties.All;
            }
            else if (IsNew || IsModified)
            {
                SearchPlan.SaveToServer(this, GetUri(), IsNew, this.Session);
                setProps = 0;
            }
            // else no need to save
            else
            {
                return;
            }

            // if we haven't thrown, we've sucessfully saved to/deleted from server.
            ClearPending();
        }

        internal void FromXml(XmlReader reader)
        {
            // Unlike a Read-first loop, the current node is checked before moving on, so the
            // reader must already be placed on or inside the search-plan element.
            while (!reader.EOF)
            {
                // check end element
                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "search-plan" && reader.NamespaceURI == XmlUtil.LfNamespace)
                {
                    break;
                }

                // check element
                if (reader.NodeType == XmlNodeType.Element && XmlUtil.LfNamespace == reader.NamespaceURI)
                {
                    if (reader.LocalName == "search-plan-id")
                    {
                        Id = XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "search-plan-name")
                    {
                        name = reader.ReadString();
                    }
                    else if (reader.LocalName == "search-plan-plan")
                    {
                        plan = reader.ReadString();
                    }
                    else if (reader.LocalName == "search-plan-query")
                    {
                        searchSyntax = reader.ReadString();
                    }
                    else if (reader.LocalName == "search-plan-disabled")
                    {
                        // Only the exact text "1" means disabled; any other value reads as
                        // enabled.
                        isDisabled = reader.ReadString() == "1";
                    }
                }
                reader.Read();
            }
        }

        internal void ToXml(XmlWriter writer, bool allProps)
        {
            writer.WriteStartElement("LF", "search-plan", XmlUtil.LfNamespace);

            if (allProps || IsPropertyModified(SearchPlanProperties.Name))
            {
                writer.WriteElementString("LF", "search-plan-name", XmlUtil.LfNamespace, name ?? "");
            }

            if (allProps || IsPropertyModified(SearchPlanProperties.SearchSyntax))
            {
                writer.WriteElementString("LF", "search-plan-query", XmlUtil.LfNamespace, searchSyntax ?? "");
            }

            // Disabled is sent only when changed, even if allProps is true, so a new plan sends no
            // flag unless IsDisabled was set.
            if (IsPropertyModified(SearchPlanProperties.Disabled))
            {
                writer.WriteElementString("LF", "search-plan-disabled", XmlUtil.LfNamespace, isDisabled ? "1" : "0");
            }

            writer.WriteEndElement();
        }

        private HttpUrl GetUri()
        {
            if (Id > 0)
            {
                return SearchPlan.GetUri(Id);
            }
            if (!string.IsNullOrEmpty(name) && !IsPropertyModified(SearchPlanProperties.Name))
            {
                return SearchPlan.GetUri(name);
            }
            if (!string.IsNullOrEmpty(name))
            {
                return SearchPlan.GetUri();
            }

            throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
        }

        // Notes that one of the items has changed, and therefore, the object needs to be saved.
        private void NoteModification(SearchPlanProperties property)
        {
            setProps |= property;
            SetPending();
        }
        // Allows us to note that a particular property has changed, so that when we Refresh the
        // object, we pay attention to what the server is sending us.
        private bool IsPropertyModified(SearchPlanProperties property)
        {
            return ((setProps & property) != 0);
        }
    }
}
