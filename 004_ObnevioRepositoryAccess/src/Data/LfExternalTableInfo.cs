using System;
using System.IO;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Activity;
using Obnevio.RepositoryAccess.Data;
using System.Xml;
using Obnevio.RepositoryAccess;

namespace Obnevio.RepositoryAccess.Data
{
    /// <summary>
    /// Contains information about a Obnevio external database table.
    /// </summary>
    /// <example>
    /// <code source="..\Obnevio.RepositoryAccess\CodeExamples.cs" region="ExternalTables" lang="C#"/>
    /// </example>
    public class LfExternalTableInfo : ObnevioObject
    {
        private string lfTable;

        private string externalDB;
        /// <summary>
        /// Schema starts as dbo, so a new table that never sets Schema still sends a schema.
        /// </summary>
        private string externalSchema = "dbo"; //The default external database instance schema
        private string externalTable;

        private int id;

        [Flags]
        private enum LfExternalTableProperties
        {
            Id = 0x01,
            Name = 0x02,
            Server = 0x04,
            DB = 0x08,
            Schema = 0x10,
            Table = 0x20,

            /// <summary>
            /// Id is left out of AllWritable because the client cannot set it; All marks every
            /// field as changed after a delete.
            /// </summary>
            AllWritable = Name | DB | Schema | Table,
            All = Id | AllWritable
        }

        [NonSerialized]
        private LfExternalTableProperties setProps;


        // used to create see if it's valid. We can hide these from the user since we don't care if
        // the session that backs the LfExternalTableInfo is the session who's used to GetExternalTables().

        internal LfExternalTableInfo(Session session)
            : base(session)
        {
        }

        internal LfExternalTableInfo(string name, Session session)
            : base(session)
        {
            lfTable = name;
        }

        public LfExternalTableInfo()
            : base() { }

        internal LfExternalTableInfo(int externalTableId, Session session)
            : base(session)
        {
            id = externalTableId;
        }

        public override bool IsNew
        {
            get
            {
                // New means no server id and either no repository table name or a name the client
                // changed, since such a name cannot yet identify a server record.
                return (id == 0 && (String.IsNullOrEmpty(lfTable) || this.IsPropertyModified(LfExternalTableProperties.Name)));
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
        /// Copy constructor
        /// </summary>
        /// <param name="info"></param>
        public LfExternalTableInfo(LfExternalTableInfo info)
        {
            // As with the setters, only non-empty values are copied and marked dirty; Id is not
            // copied, so the copy is new.
            if (!String.IsNullOrEmpty(info.lfTable))
            {
                ObnevioName = info.lfTable;
            }

            if (!String.IsNullOrEmpty(info.externalTable))
            {
                Table = info.externalTable;
            }

            if (!String.IsNullOrEmpty(info.externalDB))
            {
                Database = info.externalDB;
            }

            // The source schema is usually set, since it starts as dbo, so copies mostly carry a
            // schema flag.
            if (!String.IsNullOrEmpty(info.externalSchema))
            {
                Schema = info.externalSchema;
            }
        }

        // This references the corresponding table within the repository
        public string ObnevioName
        {
            get
            {
                return lfTable;
            }
            set
            {
                if (value != lfTable)
                {
                    lfTable = value;
                    NoteModification(LfExternalTableProperties.Name);
                }
            }
        }

        // We are not supporting non-LFE engine tables at this point
        public string ObnevioSchema
        {
            get
            {
                return "lfe";
            }
        }

        // This references the corresponding Id within the repository:  Will return zero, when database isn't yet saved
        public int Id
        {
            get
            {
                return id;
            }
        }

        // This is the database name within the external database server
        public string Database
        {
            get
            {
                return externalDB;
            }
            set
            {
                if (externalDB != value)
                {
                    // The flag is set before the field is stored, unlike ObnevioName, where the
                    // field is stored first.
                    NoteModification(LfExternalTableProperties.DB);
                    this.externalDB = value;
                }
            }
        }

        // This is the schema name within the database of the external database server
        // the default value is dbo, if user didn't specify a value
        public string Schema
        {
            get
            {
                return externalSchema;
            }
            set
            {
                if (externalSchema != value)
                {
                    NoteModification(LfExternalTableProperties.Schema);
                    this.externalSchema = value;
                }
            }
        }

         // This is the table name within the database of the external database server
        public string Table
        {
            get
            {
                return externalTable;
            }
            set
            {
                if (externalTable != value)
                {
                    NoteModification(LfExternalTableProperties.Table);
                    this.externalTable = value;
                }
            }
        }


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
            // A new table has no server record to read from, so refreshing it is refused.
            if (IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            // A separate object takes in the server state so local edits can be merged field by
            // field.
            LfExternalTableInfo srvInfo = new LfExternalTableInfo(Id, Session);
            LfExternalTable.GetFromServer(srvInfo, GetUri(), Session);

            if (!keepChanges)
            {
                WillDelete = false;
                setProps = 0;
            }

            if (!IsPropertyModified(LfExternalTableProperties.DB))
            {
                externalDB = srvInfo.externalDB;
            }

            if (!IsPropertyModified(LfExternalTableProperties.Name))
            {
                lfTable = srvInfo.lfTable;
            }

            if (!IsPropertyModified(LfExternalTableProperties.Schema))
            {
                externalSchema = srvInfo.externalSchema;
            }

            if (!IsPropertyModified(LfExternalTableProperties.Table))
            {
                externalTable = srvInfo.externalTable;
            }

            // The server id always replaces the local one.
            id = srvInfo.id;

            if (!WillDelete && setProps == 0)
            {
                ClearPending();
            }

        }

        /// <summary>
        /// Saves the item to the server, updating its state.
        /// </summary>
        /// <exception cref="System.IO.IOException">
        /// Thrown if connection is lost.
        /// </exception>
        public override void Save()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }
            else if (WillDelete)
            {
                // The delete is addressed by repository table name, not by id.
                string deleteName = ObnevioName;
                if (id != 0 && IsPropertyModified(LfExternalTableProperties.Name))
                {
                    LfExternalTableInfo srvInfo = new LfExternalTableInfo(id, Session);
                    LfExternalTable.GetFromServer(srvInfo, GetUri(), Session);
                    deleteName = srvInfo.lfTable;
                }
                LfExternalTable.DeleteFromServer(deleteName, Session);
                id = 0;
                // Marking every field as changed after a delete keeps Refresh from bringing back
                // the server values of a record that no longer exists.
                setProps = LfExternalTableProperties.All;
            }
            else if (IsNew || IsModified)
            {
                LfExternalTable.SaveToServer(this, GetUri(), IsNew, Session);
                // Flags are cleared only after SaveToServer returns, so a failed save keeps the
                // edits.
                setProps = 0;
            }
            else
            {
                return;
            }
            ClearPending();
        }

        /// <summary>
        /// Gets the list of column names that make up this external database table.
        /// For more information about external tables,
        /// see <em>System Administration / Fields / Linking tables</em> in the Monitor Guide.
        /// </summary>
        /// <returns>Array of strings.  Cannot be null.</returns>
        /// <exception cref="ExternalTableException">
        /// Thrown if the external table is misconfigured.
        /// </exception>
        /// <exception cref="NoLicenseException">
        /// Thrown in assemblies that are tied to a product that is Not licensed.
        /// </exception>
        /// <example>
        /// <code source="..\Obnevio.RepositoryAccess\CodeExamples.cs" region="ExternalTables" lang="C#"/>
        /// </example>
        public string[] GetColumns()
        {
            if (IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            HttpUrl columnUri = LfExternalTable.GetColumnUri(this.Id);
            return LfExternalTable.GetColumns(columnUri, Session).ToArray();
        }

        // This method returns an uri for the appropriate database resource.
        private HttpUrl GetUri()
        {

            // Address order: server id, then the unchanged name of an existing table, then the
            // collection URI for a new name.
            if (id != 0)
            {
                return LfExternalTable.GetUri(id);
            }
            else if (!String.IsNullOrEmpty(lfTable) && !IsPropertyModified(LfExternalTableProperties.Name))
            {
                return LfExternalTable.GetUri(lfTable);
            }
            else if (!String.IsNullOrEmpty(lfTable))
            {
                return LfExternalTable.GetUri();
            }
            else
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }
        }

        internal void FromXml(XmlReader reader)
        {

            // Fields with local edits are not overwritten, so a read merges server data under
            // pending changes.
            if (!IsPropertyModified(LfExternalTableProperties.Name))
            {
                lfTable = reader.GetAttribute("lfe-tblname");
            }

            if (!IsPropertyModified(LfExternalTableProperties.DB))
            {
                externalDB = reader.GetAttribute("ext-dbname");
            }

            if (!IsPropertyModified(LfExternalTableProperties.Schema))
            {
                externalSchema = reader.GetAttribute("ext-schema");
            }

            if (!IsPropertyModified(LfExternalTableProperties.Table))
            {
                externalTable = reader.GetAttribute("ext-table");
            }

            // A missing id attribute reads as zero, which leaves the object new.
            id = XmlConvert.ToInt32(reader.GetAttribute("lfe-tblId") ?? "0");
        }

        internal void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("LF", "external-db", XmlUtil.LfNamespace);

            // Empty values are left out of the XML instead of being sent as empty elements.
            if (!String.IsNullOrEmpty(lfTable))
            {
                writer.WriteElementString("lfe-tblname", XmlUtil.LfNamespace, lfTable);
            }

            if (!String.IsNullOrEmpty(externalDB))
            {
                writer.WriteElementString("ext-dbname", XmlUtil.LfNamespace, externalDB);
            }

            if (!String.IsNullOrEmpty(externalSchema))
            {
                writer.WriteElementString("ext-schema", XmlUtil.LfNamespace, externalSchema);
            }

            if (!String.IsNullOrEmpty(externalTable))
            {
                writer.WriteElementString("ext-table", XmlUtil.LfNamespace, externalTable);
            }

            writer.WriteEndElement();
        }

        // Notes that one of the items has changed, and therefore, the object needs to be saved.
        private void NoteModification(LfExternalTableProperties property)
        {
            setProps |= property;
            SetPending();
        }

        // Allows us to note that a particular property has changed, so that when we Refresh the
        // object, we pay attention to what the server is sending us.
        private bool IsPropertyModified(LfExternalTableProperties property)
        {
            return ((setProps & property) != 0);
        }
    }
}
