/*
 * Keeps a client-side copy of one repository volume's settings and sends changes back through the
 * static Volume helpers. Each property setter records its change as a bit in setProps and marks
 * the object pending. Save then either deletes the volume, creates it with all properties, or
 * sends only the changed ones, and clears the bits afterwards. Refresh reads a fresh copy from the
 * server into a temporary object and merges it in, keeping local edits when asked. Two small value
 * types at the end turn space-separated lists of comma-separated store identifiers into arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public sealed class VolumeInfo : SecureObnevioObject
    {
        /// <summary>
        /// One bit per tracked property; setProps combines the bits of properties changed since the
        /// last save or refresh, and ToXml and IsValid test them to decide what to send and check.
        /// </summary>
        [Flags]
        enum VolumeProperties
        {
            Id = 0x1 << 0,
            Name = 0x1 << 1,
            FixedPath = 0x1 << 2,
            RemovablePath = 0x1 << 3,
            IsOffline = 0x1 << 4,
            IsReadOnly = 0x1 << 5,
            IsImageFixed = 0x1 << 6,
            IsTextFixed = 0x1 << 7,
            IsEDocFixed = 0x1 << 8,
            VolumeType = 0x1 << 9,
            MaximumSize = 0x1 << 10,
            IsWriteOnce = 0x1 << 11,
            Compress = 0x1 << 12,
            Encrypt = 0x1 << 13,
            RolloverUnit = 0x1 << 14,
            RolloverBaseDate = 0x1 << 15,
            RolloverDate = 0x1 << 16,
            RolloverPeriod = 0x1 << 17,
            DataChecksummed = 0x1 << 18,

            LocalId = 0x1 << 19,
            SourceVolumeId = 0x1 << 20,
            IsMounted = 0x1 << 21,
            Flags = 0x1 << 22,
            IsLocked = 0x1 << 23,
            ClearPassword = 0x1 << 24,

            /// <summary>
            /// Combines all 25 bits; InternalSave sets setProps to this after a delete, and
            /// (setProps &amp; All) != 0 tests whether any volume property changed.
            /// </summary>
            All = Id | Name | FixedPath | RemovablePath | IsOffline | IsReadOnly
                | IsImageFixed | IsTextFixed | IsEDocFixed | VolumeType | MaximumSize | Encrypt
                | IsWriteOnce | Compress | RolloverUnit | RolloverBaseDate | RolloverDate
                | RolloverPeriod | DataChecksummed | LocalId | SourceVolumeId | IsMounted
                | Flags | IsLocked | ClearPassword
        }

        /// <summary>
        /// A maximum size of -1 means no size limit; the MaximumSize setter rejects anything lower
        /// and allows 0 and any positive value.
        /// </summary>
        public const long UNLIMITED_SIZE = -1;

        public int Id { get; internal set; }
        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                // An empty or null name is rejected here, but the internal name constructor and
                // FromXml write the field directly and skip this check.
                if (string.IsNullOrEmpty(value)) throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "value");
                // Setting the same value again records no change, so it does not make the object
                // modified or new.
                if (value != name)
                {
                    name = value;
                    NoteModification(VolumeProperties.Name);
                }
            }
        }
        public string LocalId { get { return localId; } }
        public string FixedPath
        {
            get
            {
                return fixedPath;
            }

            set
            {
                if (value != fixedPath)
                {
                    fixedPath = value;
                    NoteModification(VolumeProperties.FixedPath);
                }
            }
        }
        public string RemovablePath
        {
            get
            {
                return removablePath;
            }

            set
            {
                if (value != removablePath)
                {
                    removablePath = value;
                    NoteModification(VolumeProperties.RemovablePath);
                }
            }
        }
        public long MaximumSize
        {
            get
            {
                return maxSize;
            }

            set
            {
                // Only -1 and non-negative values pass; for example, -2 throws
                // ArgumentOutOfRangeException.
                if (value < UNLIMITED_SIZE) throw new ArgumentOutOfRangeException("value");
                if (value != maxSize)
                {
                    maxSize = value;
                    NoteModification(VolumeProperties.MaximumSize);
                }
            }
        }
        public int SourceVolumeId { get { return sourceVolumeId; } }
        public VolumeType VolumeType
        {
            get
            {
                return volumeType;
            }

            set
            {
                // The type can be set only while the object is new and records no modification
                // bit; ToXml sends it only on create (as voltype) and inside the flags value.
                if (!IsNew) throw new InvalidOperationException("Only new objects support this operation.");
                volumeType = value;
            }
        }

        /// <summary>
        /// The object counts as modified if any volume property bit is set or the base class
        /// reports its own changes, such as security.
        /// </summary>
        public override bool IsModified { get { return setProps != 0 || base.IsModified; } }
        /// <summary>
        /// An object is new when it has no Id and either its name was set through the setter or it
        /// has no name. So a copy made with the copy constructor is new, but an object built with
        /// the internal name constructor (Id 0, name set directly) is not, which lets it be
        /// refreshed by name.
        /// </summary>
        public override bool IsNew { get { return Id == 0 && (IsPropertyModified(VolumeProperties.Name) || string.IsNullOrEmpty(name)); } }
        public bool IsMounted { get { return mounted; } }

        public bool IsOffline
        {
            get
            {
                return offline;
            }

            set
            {
                if (value != offline)
                {
                    offline = value;
                    NoteModification(VolumeProperties.IsOffline);
                }
            }
        }
        public bool IsReadOnly
        {
            get
            {
                return readOnly;
            }

            set
            {
                if (value != readOnly)
                {
                    readOnly = value;
                    NoteModification(VolumeProperties.IsReadOnly);
                }
            }
        }
        public bool IsWriteOnce
        {
            get
            {
                return writeOnce;
            }

            set
            {
                if (value != writeOnce)
                {
                    writeOnce = value;
                    NoteModification(VolumeProperties.IsWriteOnce);
                }
            }
        }
        public bool IsImageFixed
        {
            get
            {
                return imageFixed;
            }

            set
            {
                if (value != imageFixed)
                {
                    imageFixed = value;
                    NoteModification(VolumeProperties.IsImageFixed);
                }
            }
        }
        public bool IsTextFixed
        {
            get
            {
                return textFixed;
            }

            set
            {
                if (value != textFixed)
                {

                    textFixed = value;
                    NoteModification(VolumeProperties.IsTextFixed);
                }
            }
        }
        public bool IsEDocFixed
        {
            get
            {
                return edocFixed;
            }

            set
            {
                if (value != edocFixed)
                {

                    edocFixed = value;
                    NoteModification(VolumeProperties.IsEDocFixed);
                }
            }
        }

        public bool IsLocked { get { return isLocked; } }
        public bool IsEncrypted
        {
            get
            {
                return encrypt;
            }
            // This setter is private and records the Encrypt bit on every call, even when the
            // value is unchanged; AddPassword, ClearPasswords and the copy constructor all go
            // through it.
            private set
            {
                encrypt = value;
                NoteModification(VolumeProperties.Encrypt);
            }
        }
        public bool IsCompressed
        {
            get
            {
                return compress;
            }

            set
            {
                if (value != compress)
                {
                    compress = value;
                    NoteModification(VolumeProperties.Compress);
                }
            }
        }
        public bool IsDataChecksummed
        {
            get
            {
                return checksummed;
            }

            set
            {
                if (value != checksummed)
                {
                    checksummed = value;
                    NoteModification(VolumeProperties.DataChecksummed);
                }
            }
        }
        public DateTime RolloverBaseDate
        {
            get
            {
                return rBaseDate;
            }

            set
            {
                if (value != rBaseDate)
                {
                    rBaseDate = value;
                    NoteModification(VolumeProperties.RolloverBaseDate);
                }
            }
        }
        public int RolloverPeriod
        {
            get
            {
                return rperiod;
            }

            set
            {
                if (value != rperiod)
                {
                    rperiod = value;
                    NoteModification(VolumeProperties.RolloverPeriod);
                }
            }
        }
        public DateTime RolloverDate
        {
            get
            {
                return rDate;
            }

            set
            {
                if (value != rDate)
                {
                    rDate = value;
                    NoteModification(VolumeProperties.RolloverDate);
                }
            }
        }
        public VolumeRolloverUnit RolloverUnit
        {
            get
            {
                return runit;
            }

            set
            {
                if (value != runit)
                {
                    runit = value;
                    NoteModification(VolumeProperties.RolloverUnit);
                }
            }
        }

        string name;
        string fixedPath = "";
        string removablePath = "";
        string localId;
        long maxSize = UNLIMITED_SIZE;
        int sourceVolumeId;
        /// <summary>
        /// Defaults for a fresh object: mounted, all three content kinds fixed, empty paths and
        /// unlimited size. IsValid therefore requires a FixedPath before a default new volume can
        /// be created.
        /// </summary>
        bool mounted = true;
        bool imageFixed = true;
        bool textFixed = true;
        bool edocFixed = true;
        int rperiod;
        VolumeType volumeType;
        bool offline;
        bool readOnly;
        bool writeOnce;
        bool isLocked;
        /// <summary>
        /// Set by Delete and read by InternalSave when the pending delete is sent.
        /// </summary>
        internal VolumeDeleteOptions deleteOptions;
        bool encrypt;
        bool checksummed;
        bool compress;
        /// <summary>
        /// Passwords queued to go to the server on the next save, written by ToXml inside the col
        /// element. InternalSave empties the list after a save, and Refresh replaces it when
        /// Encrypt is not locally modified.
        /// </summary>
        List<string> passwords = new List<string>();
        VolumeRolloverUnit runit;
        DateTime rBaseDate;
        DateTime rDate;

        /// <summary>
        /// Not serialized, so a deserialized object starts with no recorded changes.
        /// </summary>
        [NonSerialized] VolumeProperties setProps;

        public VolumeInfo()
        {
        }

        public VolumeInfo(Session session) : base(session)
        {
        }

        public VolumeInfo(int volId, Session session) : base(session)
        {
            Id = volId;
        }

        internal VolumeInfo(string volName, Session session) : base(session)
        {
            this.name = volName;
        }

        /// <summary>
        /// Copies settings through the public setters so that each copied property is marked
        /// modified and is sent when the copy is saved. Id, passwords, RolloverDate and server-only
        /// fields such as LocalId are not copied.
        /// </summary>
        public VolumeInfo(VolumeInfo source)
        {
            // Setting Name here makes the copy new (Id stays 0), which the VolumeType setter below
            // requires.
            if (!string.IsNullOrEmpty(source.name)) Name = source.name;

            VolumeType = source.volumeType;

            if (!string.IsNullOrEmpty(source.fixedPath)) FixedPath = source.fixedPath;
            if (!string.IsNullOrEmpty(source.removablePath)) RemovablePath = source.removablePath;

            // Always true for a size that passed the setter's check, so the size is always copied
            // and marked modified.
            if (source.maxSize >= UNLIMITED_SIZE) MaximumSize = source.maxSize;

            IsOffline = source.IsOffline;
            IsReadOnly = source.IsReadOnly;
            IsWriteOnce = source.IsWriteOnce;
            IsImageFixed = source.IsImageFixed;
            IsTextFixed = source.IsTextFixed;
            IsEDocFixed = source.IsEDocFixed;
            // Goes through the private setter, so the Encrypt bit is set even when the source is
            // not encrypted, and ToXml then writes a (possibly empty) password list.
            IsEncrypted = source.IsEncrypted;
            IsCompressed = source.IsCompressed;
            IsDataChecksummed = source.IsDataChecksummed;

            // Unset dates (DateTime.MinValue) and non-positive periods are left out, so they are
            // not marked modified.
            if (source.rBaseDate != DateTime.MinValue) RolloverBaseDate = source.RolloverBaseDate;
            if (source.rperiod > 0) RolloverPeriod = source.rperiod;

            RolloverUnit = source.RolloverUnit;
        }

        /// <summary>
        /// Records the ClearPassword bit so that ToXml sends a clear-passwords element, and setting
        /// IsEncrypted to false records the Encrypt bit so that an empty password list is sent too.
        /// </summary>
        public void ClearPasswords()
        {
            NoteModification(VolumeProperties.ClearPassword);
            this.passwords.Clear();
            IsEncrypted = false;
        }

        /// <summary>
        /// Adds a password to this volume.
        /// </summary>
        /// <returns>false if the volume already has this password</returns>
        public bool AddPassword(string password)
        {
            if (password == null) throw new ArgumentNullException("password");
            // Duplicates are detected with ordinary string equality, so the check is
            // case-sensitive; a new password also turns encryption on and marks Encrypt.
            if (passwords.IndexOf(password) == -1)
            {
                passwords.Add(password);
                IsEncrypted = true;
                return true;
            }
            return false;
        }

        public void Delete()
        {
            // This instance overload defaults to DeleteFiles, unlike the static Volume.Delete
            // overloads without options, which pass VolumeDeleteOptions.None.
            Delete(VolumeDeleteOptions.DeleteFiles);
        }

        public void Delete(VolumeDeleteOptions options)
        {
            if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            // Only marks the volume for deletion; the DELETE request goes out in InternalSave on
            // the next Save.
            WillDelete = true;
            deleteOptions = options;
        }

        public override void Refresh(bool keepChanges)
        {
            // A new object has no server identity to read from; an object known only by name
            // passes this check because the name constructor does not make it new.
            if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected) throw new NoConnectionException();

            // The server copy is read into a temporary object so that locally modified fields can
            // be kept. The request uses this object's URI, which prefers Id and falls back to
            // name.
            VolumeInfo tmp = new VolumeInfo(Id, Session);
            Volume.GetFromServer(tmp, GetUri(), Session);

            // if asked, keep our changes, otherwise update everything
            if (keepChanges == false)
            {
                // Without keepChanges, all local edits and a pending delete are dropped, so every
                // field below is overwritten with the server value.
                WillDelete = false;
                setProps = 0;
            }
            // Each field is taken from the server only when its bit is clear. For example, after
            // IsReadOnly = true and Refresh(true), readOnly stays true while all unmodified fields
            // are updated.
            if (!IsPropertyModified(VolumeProperties.Name)) name = tmp.name;
            if (!IsPropertyModified(VolumeProperties.IsReadOnly)) readOnly = tmp.readOnly;
            if (!IsPropertyModified(VolumeProperties.IsImageFixed)) imageFixed = tmp.imageFixed;
            if (!IsPropertyModified(VolumeProperties.IsTextFixed)) textFixed = tmp.textFixed;
            if (!IsPropertyModified(VolumeProperties.IsOffline)) offline = tmp.offline;
            if (!IsPropertyModified(VolumeProperties.IsWriteOnce)) writeOnce = tmp.writeOnce;
            if (!IsPropertyModified(VolumeProperties.IsEDocFixed)) edocFixed = tmp.edocFixed;
            if (!IsPropertyModified(VolumeProperties.Compress)) compress = tmp.compress;
            // The encryption flag and password list are merged together under the single Encrypt
            // bit.
            if (!IsPropertyModified(VolumeProperties.Encrypt))
            {
                encrypt = tmp.encrypt;
                passwords = tmp.passwords;
            }
            if (!IsPropertyModified(VolumeProperties.DataChecksummed)) checksummed = tmp.checksummed;
            if (!IsPropertyModified(VolumeProperties.FixedPath)) fixedPath = tmp.fixedPath;
            if (!IsPropertyModified(VolumeProperties.RemovablePath)) removablePath = tmp.removablePath;
            if (!IsPropertyModified(VolumeProperties.MaximumSize)) maxSize = tmp.maxSize;
            if (!IsPropertyModified(VolumeProperties.RolloverUnit)) runit = tmp.runit;
            if (!IsPropertyModified(VolumeProperties.RolloverPeriod)) rperiod = tmp.rperiod;
            if (!IsPropertyModified(VolumeProperties.RolloverBaseDate)) rBaseDate = tmp.rBaseDate;
            if (!IsPropertyModified(VolumeProperties.RolloverDate)) rDate = tmp.rDate;

            // Identity and server-only fields are always replaced; this also fills in Id for an
            // object that was looked up by name.
            volumeType = tmp.volumeType;
            this.Id = tmp.Id;
            localId = tmp.localId;
            mounted = tmp.mounted;
            sourceVolumeId = tmp.sourceVolumeId;
            isLocked = tmp.isLocked;

            base.Refresh(keepChanges);

            // The pending mark is cleared only when nothing remains to send, neither a delete nor
            // a property change.
            if (!WillDelete && setProps == 0) ClearPending();
        }

        public override void Save()
        {
            InternalSave(false);
        }

        public LongOperation SaveAsync()
        {
            // A new volume is always created synchronously, so this returns null for it. An
            // existing volume is saved with the long-operation header and returns a LongOperation
            // only if the server sends an operation id.
            return InternalSave(!IsNew);
        }

        public VolumeStatistics GetStatistics()
        {
            return GetStatistics(VolumeStatistics.Flags.None);
        }

        public VolumeStatistics GetStatistics(VolumeStatistics.Flags flags)
        {
            if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected) throw new NoConnectionException();

            HttpUrl url = GetUri();
            // Same query as the static Volume.GetVolumeStatistics overloads: l=2 is always added,
            // and flags only when nonzero.
            url.InsertQuery("l", 2);
            if (flags != 0) url.InsertQuery("flags", (int) flags);

            VolumeStatistics volStats = new VolumeStatistics(Session);
            Volume.GetFromServer(volStats, url, Session);

            return volStats;
        }

        public VolumeInfoReader GetPhysicalVolumes()
        {
            if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected) throw new NoConnectionException();

            // Requires a server Id; Volume.EnumPhysicalVolumes rejects Ids below 1.
            return Volume.EnumPhysicalVolumes(Id, Session);
        }

        public LongOperation Export(VolumeExportSettings settings)
        {
            if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected) throw new NoConnectionException();
            if (settings == null) throw new ArgumentNullException("settings");

            return new LongOperation(Volume.SendExportRequest(settings, GetUri(), Session), Session);
        }

        public void Rollover()
        {
            if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected) throw new NoConnectionException();

            Volume.SendRolloverRequest(GetUri(), Session);
        }

        public void Index(IndexOption indexOpt)
        {
            if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected) throw new NoConnectionException();

            Volume.Index(Id, indexOpt, Session);
        }

        public void MarkAllNotIndexed()
        {
            if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected) throw new NoConnectionException();

            using (var req = Session.CreateRequest(GetUri()))
            {
                // Uses a custom HTTP method on the volume URI; any status other than 200 is turned
                // into an exception by ProtocolUtil.DecodeError.
                req.Method = "XMARKINDEXED";
                using (var resp = Session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK) throw ProtocolUtil.DecodeError(resp);
                }
            }
        }

        public VolumeChecksumReport VerifyChecksums(int samplePercent)
        {
            if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected) throw new NoConnectionException();

            // The report is built from this volume and the sample percentage; what it sends is
            // handled by VolumeChecksumReport.
            return new VolumeChecksumReport(this, samplePercent);
        }

        public void Unlock(string password)
        {
            if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected) throw new NoConnectionException();
            if (password == null) throw new ArgumentNullException("password");

            Volume.UnlockVolume(GetUri(), password, Session);
        }

        public void Relock()
        {
            if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected) throw new NoConnectionException();

            Volume.RelockVolume(GetUri(), Session);
        }

        public VolumeSecurity GetAccessControl()
        {
            return (VolumeSecurity) GetSecurity();
        }

        public void SetAccessControl(VolumeSecurity volumeSecurity)
        {
            SetSecurity(volumeSecurity);
        }

        public VolumeRights GetEffectiveRights()
        {
            return (VolumeRights) GetEffectiveMask();
        }

        public VolumeRights GetEffectiveRights(IdentityReference ident)
        {
            return (VolumeRights) GetEffectiveMask(ident);
        }

        public VolumeRights GetEffectiveRights(AccountReference lfAcct)
        {
            return (VolumeRights) GetEffectiveMask(lfAcct);
        }

        public VolumeRights GetAclDisplayRights(AccountReference lfAcct)
        {
            return (VolumeRights) GetAclDisplayMask(lfAcct);
        }

        public VolumeRights GetAclDisplayRights(IdentityReference ident)
        {
            return (VolumeRights) GetAclDisplayMask(ident);
        }

        /// <summary>
        /// allProps is true when creating. On create every rule is checked; on update the path
        /// rules are checked only if a path or a fixed flag changed.
        /// </summary>
        internal bool IsValid(bool allProps)
        {
            // A create needs a name; name is null (not just empty) when no name was ever given.
            if (allProps && name == null) return false;

            if (allProps || IsPropertyModified(VolumeProperties.FixedPath | VolumeProperties.RemovablePath
                                               | VolumeProperties.IsImageFixed | VolumeProperties.IsTextFixed |
                                               VolumeProperties.IsEDocFixed))
            {
                // Every volume needs at least one of the two paths.
                if (string.IsNullOrEmpty(FixedPath) && string.IsNullOrEmpty(RemovablePath)) return false;
                // Any content kind kept on fixed storage needs FixedPath, and any kind not fixed
                // needs RemovablePath. For example, image fixed and text not fixed requires both
                // paths, while all three fixed needs only FixedPath.
                if (IsImageFixed || IsTextFixed || IsEDocFixed) if (string.IsNullOrEmpty(FixedPath)) return false;
                if (!IsImageFixed || !IsTextFixed || !IsEDocFixed) if (string.IsNullOrEmpty(RemovablePath)) return false;
            }
            return true;
        }

        internal void FromXml(XmlReader reader)
        {
            // The reader is expected to be positioned on the volume element; its name attribute
            // comes first, before the child elements are read.
            while (reader.MoveToNextAttribute())
            {
                if (reader.LocalName == ProtocolUtil.CR_ATTR_name)
                {
                    name = reader.Value;
                }
            }

            // parse the subnodes
            while (reader.Read())
            {
                // Only elements in the repository namespace are used; unknown elements are
                // skipped, and ReadString moves past each value it consumes.
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
                {
                    if (reader.LocalName == ProtocolUtil.CR_PROP_id)
                    {
                        Id = XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_localid)
                    {
                        localId = reader.ReadString();
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_volflags)
                    {
                        // One integer carries all flag bits. Every boolean below is rebuilt from
                        // it, so a flag missing from the value reads as false.
                        VolumeFlags flags = (VolumeFlags) XmlConvert.ToInt32(reader.ReadString());
                        readOnly = (flags & VolumeFlags.ReadOnly) != 0;
                        imageFixed = (flags & VolumeFlags.ImageFixed) != 0;
                        textFixed = (flags & VolumeFlags.TextFixed) != 0;
                        offline = (flags & VolumeFlags.Offline) != 0;
                        writeOnce = (flags & VolumeFlags.WriteOnce) != 0;
                        edocFixed = (flags & VolumeFlags.EDocFixed) != 0;
                        // Any volume without the Logical bit is treated as physical.
                        volumeType = (flags & VolumeFlags.Logical) != 0 ? VolumeType.Logical : VolumeType.Physical;
                        compress = (flags & VolumeFlags.Compress) != 0;
                        encrypt = (flags & VolumeFlags.Encrypt) != 0;
                        checksummed = (flags & VolumeFlags.Checksums) != 0;
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_ismounted)
                    {
                        mounted = reader.ReadString() == ProtocolUtil.XMLBOOL_TRUE;
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_fpath)
                    {
                        fixedPath = reader.ReadString();
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_rpath)
                    {
                        removablePath = reader.ReadString();
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_sourceid)
                    {
                        sourceVolumeId = XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_maxsize)
                    {
                        maxSize = XmlConvert.ToInt64(reader.ReadString());
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_islocked)
                    {
                        isLocked = reader.ReadString() == ProtocolUtil.XMLBOOL_TRUE;
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_rolloverschedule)
                    {
                        // The rolloverschedule element holds the rollover unit and rolloverunit
                        // holds the period; ToXml writes the same element names for the same
                        // fields.
                        runit = (VolumeRolloverUnit) XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_rolloverunit)
                    {
                        rperiod = XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_rolloverbasedate)
                    {
                        // Empty elements leave the date unchanged, and text that does not match
                        // the RFC 1123 format sets it to DateTime.MinValue through TryParseExact.
                        if (!reader.IsEmptyElement) DateTime.TryParseExact(reader.ReadString(), ProtocolUtil.RFC1123FMT, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out rBaseDate);
                    }
                    else if (reader.LocalName == ProtocolUtil.CR_PROP_rolloverdate)
                    {
                        if(!reader.IsEmptyElement) DateTime.TryParseExact(reader.ReadString(), ProtocolUtil.RFC1123FMT, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out rDate);
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == XmlUtil.LfNamespace)
                {
                    // Parsing stops at the volume end tag, leaving the reader just past this
                    // volume's content.
                    if (reader.LocalName == ProtocolUtil.CR_PROP_volume) return;
                }
            }
        }

        internal void ToXml(XmlWriter writer, bool allProps)
        {
            // Writes the volume element; the DAV namespace declaration is added on the root
            // element.
            writer.WriteStartElement(XmlUtil.LfPrefix, ProtocolUtil.CR_PROP_volume, XmlUtil.LfNamespace);
            writer.WriteAttributeString("xmlns", XmlUtil.DavPrefix, null, XmlUtil.DavNamespace);

            // Name is sent on create or after a rename; on update without a rename the URI alone
            // identifies the volume.
            if (allProps || IsPropertyModified(VolumeProperties.Name))
                writer.WriteAttributeString(ProtocolUtil.CR_ATTR_name, Name);

            // Volume type is sent only when creating, matching the setter's new-object
            // restriction.
            if (allProps) writer.WriteElementString(ProtocolUtil.CR_PROP_voltype, XmlUtil.LfNamespace, VolumeType == VolumeType.Physical ? ProtocolUtil.VOLTYPE_PHYSICAL : ProtocolUtil.VOLTYPE_LOGICAL);
            // Sent only after ClearPasswords; the password list written further down is then empty
            // unless passwords were added afterwards.
            if (IsPropertyModified(VolumeProperties.ClearPassword)) writer.WriteElementString(ProtocolUtil.CR_PROP_clearpasswords, XmlUtil.LfNamespace, ProtocolUtil.XMLBOOL_TRUE);

            VolumeFlags flags;

            // flags gets set if:
            // allProps or one of the following props has been modified
            if (allProps || IsPropertyModified(VolumeProperties.IsOffline | VolumeProperties.IsReadOnly
                                               | VolumeProperties.IsImageFixed | VolumeProperties.IsTextFixed |
                                               VolumeProperties.IsEDocFixed
                                               | VolumeProperties.IsWriteOnce | VolumeProperties.Compress |
                                               VolumeProperties.Encrypt | VolumeProperties.DataChecksummed))
            {
                // The whole flag set is rebuilt from current values whenever any one of these
                // properties changed. For example, changing only IsReadOnly still sends the
                // current offline, fixed, encrypt and other bits.
                flags = VolumeFlags.None;
                if (IsReadOnly) flags |= VolumeFlags.ReadOnly;
                if (IsImageFixed) flags |= VolumeFlags.ImageFixed;
                if (IsTextFixed) flags |= VolumeFlags.TextFixed;
                if (IsEDocFixed) flags |= VolumeFlags.EDocFixed;
                if (IsWriteOnce) flags |= VolumeFlags.WriteOnce;
                if (VolumeType == VolumeType.Logical) flags |= VolumeFlags.Logical;
                if (IsOffline) flags |= VolumeFlags.Offline;
                if (IsEncrypted) flags |= VolumeFlags.Encrypt;
                if (IsCompressed) flags |= VolumeFlags.Compress;
                if (IsDataChecksummed) flags |= VolumeFlags.Checksums;
                writer.WriteElementString(ProtocolUtil.CR_PROP_volflags, XmlUtil.LfNamespace, XmlConvert.ToString((int) flags));
            }

            // Rollover settings are sent only when changed, even on create, and dates use the RFC
            // 1123 format read back by FromXml.
            if (IsPropertyModified(VolumeProperties.RolloverBaseDate))
                writer.WriteElementString(ProtocolUtil.CR_PROP_rolloverbasedate, XmlUtil.LfNamespace, rBaseDate.ToString(ProtocolUtil.RFC1123FMT, CultureInfo.InvariantCulture));

            if (IsPropertyModified(VolumeProperties.RolloverDate))
                writer.WriteElementString(ProtocolUtil.CR_PROP_rolloverdate, XmlUtil.LfNamespace, rDate.ToString(ProtocolUtil.RFC1123FMT, CultureInfo.InvariantCulture));

            if (IsPropertyModified(VolumeProperties.RolloverUnit))
                writer.WriteElementString(ProtocolUtil.CR_PROP_rolloverschedule, XmlUtil.LfNamespace, ((int)runit).ToString(CultureInfo.InvariantCulture));

            if (IsPropertyModified(VolumeProperties.RolloverPeriod))
                writer.WriteElementString(ProtocolUtil.CR_PROP_rolloverunit, XmlUtil.LfNamespace, rperiod.ToString(CultureInfo.InvariantCulture));
            if (allProps || IsPropertyModified(VolumeProperties.RemovablePath))
                writer.WriteElementString(ProtocolUtil.CR_PROP_rpath, XmlUtil.LfNamespace, RemovablePath);
            if (allProps || IsPropertyModified(VolumeProperties.FixedPath))
                writer.WriteElementString(ProtocolUtil.CR_PROP_fpath, XmlUtil.LfNamespace, FixedPath);

            // -1 is written as-is for unlimited size.
            if (allProps || IsPropertyModified(VolumeProperties.MaximumSize))    // can be UNLIMITED_SIZE also
                writer.WriteElementString(ProtocolUtil.CR_PROP_maxsize, XmlUtil.LfNamespace, XmlConvert.ToString(maxSize));

            // The password list is written in full whenever Encrypt changed or on create. It may
            // be empty, which is what a cleared or unencrypted volume sends.
            if (allProps || IsPropertyModified(VolumeProperties.Encrypt))
            {
                writer.WriteStartElement(XmlUtil.LfPrefix, "col", XmlUtil.LfNamespace);
                for (int i = 0; i < passwords.Count; i++)
                {
                    writer.WriteElementString("passwd", XmlUtil.LfNamespace, passwords[i]);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        internal HttpUrl GetUri()
        {
            // An Id takes priority over the name; with neither set, the volume cannot be addressed
            // and this throws.
            if (Id != 0) return Volume.GetUri(Id);
            if (!string.IsNullOrEmpty(name)) return Volume.GetUri(name);
            throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
        }

        internal override ObnevioObjectSecurity CreateNewSecurity()
        {
            return new VolumeSecurity();
        }
        internal override HttpUrl GetSecurityUri()
        {
            return GetUri();
        }

        LongOperation InternalSave(bool asyn)
        {
            if (!IsConnected) throw new NoConnectionException();

            LongOperation oper = null;

            // A pending delete takes priority over any property changes.
            if (WillDelete)
            {
                Volume.DeleteFromServer(GetUri(), deleteOptions, Session);
                // After a delete, Id is reset and every bit is set, so the object reads as new and
                // modified; a further Save would send it as a create.
                Id = 0;
                setProps = VolumeProperties.All;
            }
            else if (IsNew || IsModified)
            {
                // If only base-class state changed (no volume bit set), the volume request is
                // skipped and only base.Save runs.
                if (IsNew || (setProps & VolumeProperties.All) != 0) oper = Volume.SaveToServer(this, GetUri(), IsNew, asyn, Session);

                // Changes and queued passwords are cleared before base.Save. If SaveToServer
                // throws, they stay recorded and can be sent again.
                setProps = 0;
                passwords.Clear();
                base.Save();
            }
            else
            {
                // Nothing changed, so the pending mark is left untouched and null is returned.
                return oper;
            }

            ClearPending();
            return oper;
        }

        void NoteModification(VolumeProperties property)
        {
            // Adds the property's bit and marks the object pending; setters call this only when
            // the value actually changes.
            setProps |= property;
            SetPending();
        }

        bool IsPropertyModified(VolumeProperties property)
        {
            // True if any bit in the given mask is set, so a combined mask tests whether any of
            // several properties changed.
            return ((setProps & property) != 0);
        }
    }

    public struct ImageFileIdentifier
    {
        public int EntryId;
        public int Version;
        public int PageNumber;
        public int StoreId;

        /// <summary>
        /// Reads four comma-separated numbers from one token. The regex is not anchored, so the
        /// first match anywhere in the token is used; a digit run too large for int makes int.Parse
        /// throw OverflowException.
        /// </summary>
        internal ImageFileIdentifier(string strStoreID)
        {
            Match m = reImageId.Match(strStoreID);

            if (!m.Success) throw new MalformedDataException("invalid image identifier");

            EntryId = int.Parse(m.Groups[1].ToString(), CultureInfo.InvariantCulture);
            Version = int.Parse(m.Groups[2].ToString(), CultureInfo.InvariantCulture);
            // The number in the token is zero-based and is stored one-based. For example,
            // "12,3,0,7" gives EntryId 12, Version 3, PageNumber 1, StoreId 7.
            PageNumber = int.Parse(m.Groups[3].ToString(), CultureInfo.InvariantCulture) + 1; // entry= 0 based server = 1 based
            StoreId = int.Parse(m.Groups[4].ToString(), CultureInfo.InvariantCulture);
        }

        internal static ImageFileIdentifier[] ParseIds(string strStoreIds)
        {
            // Null or empty input gives an empty array rather than an error.
            if (string.IsNullOrEmpty(strStoreIds)) return new ImageFileIdentifier[0];

            // Tokens are separated by single spaces with empty tokens dropped, so repeated spaces
            // are harmless. One bad token throws and aborts the whole parse.
            string[] idStrs = strStoreIds.Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            ImageFileIdentifier[] ids = new ImageFileIdentifier[idStrs.Length];

            for (int i = 0; i < idStrs.Length; i++)
            {
                ids[i] = new ImageFileIdentifier(idStrs[i]);
            }

            return ids;
        }

        static readonly Regex reImageId = new Regex(@"(\d+),(\d+),(\d+),(\d+)");
    }

    public struct ElectronicFileIdentifier
    {
        public int EntryId;
        public int Version;
        public int StoreId;

        /// <summary>
        /// Same as the image identifier but with three numbers and no page adjustment. The
        /// unanchored regex would also accept the first three numbers of a four-number token.
        /// </summary>
        internal ElectronicFileIdentifier(string strStoreID)
        {
            Match m = reElecId.Match(strStoreID);

            if (!m.Success) throw new MalformedDataException("invalid electronic file identifier");

            EntryId = int.Parse(m.Groups[1].ToString(), CultureInfo.InvariantCulture);
            Version = int.Parse(m.Groups[2].ToString(), CultureInfo.InvariantCulture);
            StoreId = int.Parse(m.Groups[3].ToString(), CultureInfo.InvariantCulture);
        }

        internal static ElectronicFileIdentifier[] ParseIds(string strStoreIds)
        {
            // Null or empty input gives an empty array; otherwise every space-separated token must
            // parse or the whole call throws MalformedDataException.
            if (string.IsNullOrEmpty(strStoreIds)) return new ElectronicFileIdentifier[0];

            string[] idStrs = strStoreIds.Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            ElectronicFileIdentifier[] ids = new ElectronicFileIdentifier[idStrs.Length];

            for (int i = 0; i < idStrs.Length; i++)
            {
                ids[i] = new ElectronicFileIdentifier(idStrs[i]);
            }

            return ids;
        }

        static readonly Regex reElecId = new Regex(@"(\d+),(\d+),(\d+)");
    }
}
