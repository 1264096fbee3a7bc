/*
 * Holds one repository location record and tracks, in a bit set, which fields the caller changed,
 * so that Save, Refresh and URI choice can tell new, modified and to-be-deleted states apart.
 * Setters validate input and flag a field only when its value actually changes. Refresh merges
 * server values into unflagged fields. Save deletes, creates or updates through Location and then
 * resets the flags. ToXml and FromXml map the fields to and from a location element in the cr
 * namespace, which LocationInfoReader uses when parsing a list.
 */
using System;
using System.Globalization;
using System.Xml;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Records
{
    [Serializable]
    public sealed class LocationInfo : ObnevioObject
    {
        private const string CrNamespace = "http://obnevio.com/namespaces/cr/";

        private string name;
        private int id;
        [NonSerialized]
        private LocationProperties setProps;
        [NonSerialized]
        private bool isComplete;
        /// <summary>
        /// The optional fields start as empty strings and their setters refuse null, while the name
        /// starts null until it is set or read.
        /// </summary>
        private string description = "";
        private string address = "";
        private string phone1 = "";
        private string phone2 = "";
        private string fax = "";
        private string contact1 = "";
        private string contact2 = "";
        private string email1 = "";
        private string email2 = "";

        public int Id
        {
            get { return id; }
        }

        public string Name
        {
            get { return name; }
            set
            {
                // Name is required, so both null and empty are refused, unlike the other fields,
                // which accept an empty string.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException(Resources.EIC_INVALID_NAME, "value");
                }
                // Assigning the current value again leaves the flag clear, so a no-op set does not
                // make IsModified true.
                if (value != name)
                {
                    name = value;
                    NoteModification(LocationProperties.Name);
                }
            }
        }

        public bool IsComplete
        {
            get { return isComplete; }
        }

        public string Description
        {
            get { return description; }
            // Follows the same pattern as every other optional field: null throws, empty is
            // allowed, and only a real change is flagged.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != description)
                {
                    description = value;
                    NoteModification(LocationProperties.Description);
                }
            }
        }

        public string Address
        {
            get { return address; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != address)
                {
                    address = value;
                    NoteModification(LocationProperties.Address);
                }
            }
        }

        public string Phone1
        {
            get { return phone1; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != phone1)
                {
                    phone1 = value;
                    NoteModification(LocationProperties.Phone1);
                }
            }
        }

        public string Phone2
        {
            get { return phone2; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != phone2)
                {
                    phone2 = value;
                    NoteModification(LocationProperties.Phone2);
                }
            }
        }

        public string Fax
        {
            get { return fax; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != fax)
                {
                    fax = value;
                    NoteModification(LocationProperties.Fax);
                }
            }
        }

        public string Contact1
        {
            get { return contact1; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != contact1)
                {
                    contact1 = value;
                    NoteModification(LocationProperties.Contact1);
                }
            }
        }

        public string Contact2
        {
            get { return contact2; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != contact2)
                {
                    contact2 = value;
                    NoteModification(LocationProperties.Contact2);
                }
            }
        }

        public string Email1
        {
            get { return email1; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != email1)
                {
                    email1 = value;
                    NoteModification(LocationProperties.Email1);
                }
            }
        }

        public string Email2
        {
            get { return email2; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != email2)
                {
                    email2 = value;
                    NoteModification(LocationProperties.Email2);
                }
            }
        }

        public override bool IsModified
        {
            // True when any field flag is set. Save sets all flags after a delete, so a
            // just-deleted record also reports modified.
            get { return setProps != 0; }
        }

        public override bool IsNew
        {
            // A record counts as new only when it has no id and either no name or a name flagged
            // as set by the caller. For example, id 0 with "A" assigned through Name is new, but
            // id 0 with "A" from the internal name constructor is not, so that record is addressed
            // by name.
            get { return id == 0 && (string.IsNullOrEmpty(name) || IsPropertyModified(LocationProperties.Name)); }
        }

        public LocationInfo()
        {
        }

        public LocationInfo(Session session)
            : base(session)
        {
        }

        public LocationInfo(int locId, Session session)
            : base(session)
        {
            id = locId;
        }

        /// <summary>
        /// Assigns the field directly, so the Name flag stays clear and GetUri addresses the
        /// location by name rather than treating it as new.
        /// </summary>
        internal LocationInfo(string locName, Session session)
            : base(session)
        {
            name = locName;
        }

        /// <summary>
        /// Copies through the public setters, so each non-empty field copied is flagged as
        /// modified. The id is not copied, so the copy has id 0 and counts as new. Empty source
        /// fields are skipped, which means a nameless source leaves Name unset. No session is
        /// passed to the base here.
        /// </summary>
        public LocationInfo(LocationInfo info)
        {
            if (!string.IsNullOrEmpty(info.name))
            {
                Name = info.name;
            }
            if (!string.IsNullOrEmpty(info.description))
            {
                Description = info.description;
            }
            if (!string.IsNullOrEmpty(info.address))
            {
                Address = info.address;
            }
            if (!string.IsNullOrEmpty(info.phone1))
            {
                Phone1 = info.phone1;
            }
            if (!string.IsNullOrEmpty(info.phone2))
            {
                Phone2 = info.phone2;
            }
            if (!string.IsNullOrEmpty(info.fax))
            {
                Fax = info.fax;
            }
            if (!string.IsNullOrEmpty(info.contact1))
            {
                Contact1 = info.contact1;
            }
            if (!string.IsNullOrEmpty(info.contact2))
            {
                Contact2 = info.contact2;
            }
            if (!string.IsNullOrEmpty(info.email1))
            {
                Email1 = info.email1;
            }
            if (!string.IsNullOrEmpty(info.email2))
            {
                Email2 = info.email2;
            }
        }

        public void Delete()
        {
            // Only marks the record; the server delete happens in the next Save. A new record has
            // no server identity to delete, hence the exception.
            if (IsNew)
            {
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            }
            WillDelete = true;
        }

        public override void Refresh(bool keepChanges)
        {
            if (IsNew)
            {
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            }
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }
            // Fetches into a separate instance so that fields the caller flagged can survive when
            // keepChanges is true.
            LocationInfo serverInfo = new LocationInfo(Id, this.Session);
            Location.GetFromServer(serverInfo, GetUri(), this.Session);
            // When changes are discarded, the delete mark and flags are cleared first, so every
            // field below then takes the server value.
            if (!keepChanges)
            {
                WillDelete = false;
                setProps = 0;
            }
            if (!IsPropertyModified(LocationProperties.Name))
            {
                name = serverInfo.name;
            }
            if (!IsPropertyModified(LocationProperties.Description))
            {
                description = serverInfo.description;
            }
            if (!IsPropertyModified(LocationProperties.Address))
            {
                address = serverInfo.address;
            }
            if (!IsPropertyModified(LocationProperties.Phone1))
            {
                phone1 = serverInfo.phone1;
            }
            if (!IsPropertyModified(LocationProperties.Phone2))
            {
                phone2 = serverInfo.phone2;
            }
            if (!IsPropertyModified(LocationProperties.Fax))
            {
                fax = serverInfo.fax;
            }
            if (!IsPropertyModified(LocationProperties.Contact1))
            {
                contact1 = serverInfo.contact1;
            }
            if (!IsPropertyModified(LocationProperties.Contact2))
            {
                contact2 = serverInfo.contact2;
            }
            if (!IsPropertyModified(LocationProperties.Email1))
            {
                email1 = serverInfo.email1;
            }
            if (!IsPropertyModified(LocationProperties.Email2))
            {
                email2 = serverInfo.email2;
            }
            // The id is always taken from the server, which supplies it for a record that was
            // known only by name.
            id = serverInfo.id;
            // Pending state is cleared only when nothing remains to save; kept edits or a delete
            // mark leave the record pending.
            if (!WillDelete && setProps == 0)
            {
                ClearPending();
            }
            isComplete = true;
        }

        public override void Save()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }
            // A delete mark takes precedence over edits. Afterwards the id is zeroed and every
            // flag set, so the object then reports both new and modified.
            if (WillDelete)
            {
                Location.DeleteFromServer(GetUri(), this.Session);
                id = 0;
                setProps = LocationProperties.All;
            }
            else if (IsNew || IsModified)
            {
                // IsNew is evaluated before the flags are cleared, so SaveToServer receives
                // whether to create or update.
                Location.SaveToServer(this, GetUri(), IsNew, this.Session);
                setProps = 0;
            }
            else
            {
                // There is nothing to send, so the method returns without clearing pending state.
                return;
            }
            ClearPending();
        }

        internal void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("location", CrNamespace);
            // The id attribute is written only for a positive id; otherwise the name attribute
            // alone identifies the record.
            if (id > 0)
            {
                writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            }
            writer.WriteAttributeString("name", name);
            writer.WriteElementString("address", CrNamespace, address);
            // The description is written as the descrip element, the same name FromXml reads it
            // from.
            writer.WriteElementString("descrip", CrNamespace, description);
            writer.WriteElementString("email1", CrNamespace, email1);
            writer.WriteElementString("email2", CrNamespace, email2);
            writer.WriteElementString("phone1", CrNamespace, phone1);
            writer.WriteElementString("phone2", CrNamespace, phone2);
            writer.WriteElementString("fax", CrNamespace, fax);
            writer.WriteElementString("contact1", CrNamespace, contact1);
            writer.WriteElementString("contact2", CrNamespace, contact2);
            writer.WriteEndElement();
        }

        internal void FromXml(XmlReader reader)
        {
            // Adding the namespace to the reader's name table returns the atomized string the
            // reader itself reports, which lets the loop below compare namespaces by reference
            // instead of by content.
            object crNamespace = reader.NameTable.Add(CrNamespace);
            reader.NameTable.Add("location");
            // Only the id and name attributes are used; any other attribute is ignored.
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    if (reader.LocalName == "id")
                    {
                        id = XmlConvert.ToInt32(reader.Value);
                    }
                    else if (reader.LocalName == "name")
                    {
                        name = reader.Value;
                    }
                } while (reader.MoveToNextAttribute());
            }
            // Moves back from the attributes to the element itself, so IsEmptyElement and the loop
            // start from the location element.
            reader.MoveToElement();
            // A self-closing location element has no child fields, so those fields keep their
            // current values.
            if (reader.IsEmptyElement)
            {
                return;
            }
            // Walks forward until the location end tag. Child elements from other namespaces or
            // with unknown names are passed over.
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(reader.NamespaceURI, crNamespace))
                {
                    if (reader.LocalName == "address")
                    {
                        address = reader.ReadString() ?? "";
                    }
                    else if (reader.LocalName == "email1")
                    {
                        email1 = reader.ReadString() ?? "";
                    }
                    else if (reader.LocalName == "email2")
                    {
                        email2 = reader.ReadString() ?? "";
                    }
                    else if (reader.LocalName == "phone1")
                    {
                        phone1 = reader.ReadString() ?? "";
                    }
                    else if (reader.LocalName == "phone2")
                    {
                        phone2 = reader.ReadString() ?? "";
                    }
                    else if (reader.LocalName == "fax")
                    {
                        fax = reader.ReadString() ?? "";
                    }
                    else if (reader.LocalName == "contact1")
                    {
                        contact1 = reader.ReadString() ?? "";
                    }
                    else if (reader.LocalName == "contact2")
                    {
                        contact2 = reader.ReadString();
                    }
                    else if (reader.LocalName == "descrip")
                    {
                        description = reader.ReadString() ?? "";
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && object.ReferenceEquals(reader.NamespaceURI, crNamespace) && reader.LocalName == "location")
                {
                    // Stops on the location's own end tag and leaves the reader there, so the
                    // caller's next search starts after this record.
                    return;
                }
                reader.Read();
            }
        }

        /// <summary>
        /// Every setter passes through here; the flag set here drives IsModified, IsNew, GetUri and
        /// the merge in Refresh.
        /// </summary>
        private void NoteModification(LocationProperties property)
        {
            setProps |= property;
            SetPending();
        }

        private bool IsPropertyModified(LocationProperties property)
        {
            return (setProps & property) != 0;
        }

        /// <summary>
        /// Picks the address in order. An id is used when one exists. The name is used when it came
        /// from the server or the internal constructor. The argument-less Location.GetUri() is used
        /// when the caller set the name. For example, id 0 with "Main" set through Name yields
        /// Location.GetUri().
        /// </summary>
        internal HttpUrl GetUri()
        {
            if (id > 0)
            {
                return Location.GetUri(id);
            }
            if (!string.IsNullOrEmpty(name) && !IsPropertyModified(LocationProperties.Name))
            {
                return Location.GetUri(name);
            }
            if (!string.IsNullOrEmpty(name))
            {
                return Location.GetUri();
            }
            // With neither an id nor a name, the record cannot be addressed at all.
            throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
        }

        /// <summary>
        /// Uses one bit per field, so several changes combine in setProps. AllWritable is every
        /// field bit except Id (2047 - 1 = 2046), and All is every bit.
        /// </summary>
        [Flags]
        private enum LocationProperties
        {
            Id = 1,
            Name = 2,
            Description = 4,
            Address = 8,
            Phone1 = 16,
            Phone2 = 32,
            Fax = 64,
            Contact1 = 128,
            Contact2 = 256,
            Email1 = 512,
            Email2 = 1024,
            AllWritable = 2046,
            All = 2047,
        }
    }
}
