/*
 * Exercises accounts and groups, passwords, privileges and feature rights, access rules on
 * entries, fields, templates, volumes and tags, and client permission set operations. It also
 * covers classification levels, directory search through an LDAP profile, document signatures with
 * time stamps, the certificate store, and audit reasons and logs. The server-bound tests change
 * state with the admin session, read it back through fresh lookups, and show that clerk is
 * refused. Signature tests build certificates and RFC 3161 tokens by running the openssl
 * executable through the base class helpers. Audit tests copy log streams to temporary files,
 * which AuditRecordReader opens by path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.RepositoryAccess.Common;
using Xunit;

/// <summary>
/// Trustees and accounts, access control, directory accounts, document signatures and their time
/// stamps, and the audit trail with its reasons, run from Session against the stand-in repository
/// server. "admin", the first user, is the repository's administrator; "clerk" holds no privileges.
/// </summary>
public class TrusteeSecurityAuditTests : RepositoryServerTest
{
    private readonly Session admin;

    public TrusteeSecurityAuditTests()
    {
        // Start must run before LogIn, because Registration reads the port the server picked;
        // admin is the first user given.
        Start(TimeSpan.FromMinutes(15), "admin:secret", "clerk:s3cret");
        admin = LogIn("admin", "secret");
    }

    [Fact]
    public void CreatesListsChangesAndDeletesUsersAndGroupsAndTheirMembers()
    {
        // Create returns the stored account, and a later read by its Id must give back the same
        // Sid.
        AccountInfo kim = Account.Create(new UserInfo { Name = "kim", Password = "pw1", Description = "Scanner" }, false, admin);
        // Members are added to the GroupInfo before Create, so the group is created with them in
        // one call.
        GroupInfo staff = new GroupInfo { Name = "Staff" };
        staff.AddMember(new AccountReference("kim", admin));
        staff.AddMember(new AccountReference("clerk", admin));
        Account.Create(staff, false, admin);

        // The user list includes the two constructor users, and group members come back in the
        // order they were added, not by name.
        Assert.Equal(new[] { "admin", "clerk", "kim" }, Account.EnumUsers(admin).Select(a => a.Name).ToArray());
        Assert.Equal(new[] { "Staff" }, Account.EnumGroups(admin).Select(a => a.Name).ToArray());
        Assert.Equal(new[] { "kim", "clerk" }, Account.EnumGroupMembers("Staff", admin).Select(m => m.AccountName).ToArray());
        Assert.True(Account.EnumGroupMembers("Staff", admin).All(m => m.IsUser));
        AccountInfo read = Account.GetInfo(kim.Id, admin);
        Assert.Equal(kim.Sid, read.Sid);
        Assert.Equal("Scanner", read.Description);
        Assert.Equal(new[] { "Staff" }, read.Groups);
        // Repository account SIDs pass IsAccountSid; directory account SIDs are checked with
        // IsLdapAccountSid further down.
        Assert.True(AccountReference.IsAccountSid(read.Sid));

        // Leaving, joining and leaving again before Save amounts to leaving. The Groups list in
        // between shows that the join was applied locally, and after Save only clerk stays in
        // Staff.
        UserInfo change = (UserInfo)Account.GetInfo("kim", admin);
        change.Password = "pw2";
        change.IsDisabled = true;
        change.LeaveGroup("Staff");
        change.JoinGroup("Staff");
        Assert.Equal(new[] { "Staff" }, change.Groups);
        change.LeaveGroup("Staff");
        change.Save();
        Assert.True(((UserInfo)Account.GetInfo("kim", admin)).IsDisabled);
        Assert.Equal(new[] { "clerk" }, Account.EnumGroupMembers("Staff", admin).Select(m => m.AccountName).ToArray());
        // Logging in with pw2 shows that the same Save also changed the password.
        LogIn("kim", "pw2").LogOut();

        Account.Delete("kim", admin);
        Assert.Throws<ObjectNotFoundException>(() => Account.GetInfo("kim", admin));
        // With the second argument false, a duplicate name throws. With it true, the group is
        // stored as "Staff (2)", and Create returns that name.
        Assert.Throws<DuplicateObjectException>(() => Account.Create(new GroupInfo { Name = "Staff" }, false, admin));
        Assert.Equal("Staff (2)", Account.Create(new GroupInfo { Name = "Staff" }, true, admin).Name);

        // A user made as a copy of another keeps its temporary password's age limit.
        UserInfo template = new UserInfo { Name = "template", Password = "pw", TemporaryPasswordAgeLimit = 30 };
        // The template UserInfo itself is never sent to the server; only the copy is created.
        Account.Create(new UserInfo(template) { Name = "lee" }, false, admin);
        Assert.Equal(30, ((UserInfo)Account.GetInfo("lee", admin)).TemporaryPasswordAgeLimit);
    }

    [Fact]
    public void AUserChangesItsPasswordOnlyWithTheOldOne()
    {
        Session clerk = LogIn("clerk", "s3cret");

        // The wrong old password is refused and changes nothing, since the right one is accepted
        // on the next line.
        Assert.Throws<AccessDeniedException>(() => clerk.ChangePassword("wrong", "n3w"));
        clerk.ChangePassword("s3cret", "n3w");

        LogIn("clerk", "n3w").LogOut();
        Assert.Throws<AccessDeniedException>(() => LogIn("clerk", "s3cret"));
    }

    [Fact]
    public void ReadsAndSetsATrusteesPrivilegesAndFeatureRights()
    {
        // clerk starts with no privileges. admin, looked up by its session's SID, holds at least
        // both the Trustee and SetPrivileges bits.
        TrusteeInfo clerk = Trustee.GetInfo("clerk", admin);
        Assert.Equal(Privileges.None, clerk.Privileges);
        Assert.True(Trustee.GetInfo(admin.UserIdentity, admin).HasAllPrivileges(Privileges.Trustee | Privileges.SetPrivileges));

        clerk.FeatureRights = FeatureRights.Export | FeatureRights.Print;
        clerk.Privileges = Privileges.ViewAudit;
        // AuditMaskAssigned is set along with the two masks, and a new session of the user reports
        // them through SuccessAuditMask and FailureAuditMask.
        clerk.AuditMaskAssigned = true;
        clerk.SuccessAuditMask = AuditClasses.Export;
        clerk.FailureAuditMask = AuditClasses.Session;
        clerk.Save();

        TrusteeInfo read = Trustee.GetInfo("clerk", admin);
        // HasAllFeatureRights needs every given bit and HasAnyFeatureRights needs at least one, so
        // Delete, never granted, gives false.
        Assert.True(read.HasAllFeatureRights(FeatureRights.Export | FeatureRights.Print));
        Assert.False(read.HasAnyFeatureRights(FeatureRights.Delete));
        Assert.Equal(Privileges.ViewAudit, read.Privileges);
        Session signedIn = LogIn("clerk", "s3cret");
        Assert.Equal(new[] { AuditClasses.Export, AuditClasses.Session }, new[] { signedIn.SuccessAuditMask, signedIn.FailureAuditMask });
    }

    [Fact]
    public void AccountWorkNeedsItsPrivilegesAndAnUnknownTrusteeIsNotFound()
    {
        Session clerk = LogIn("clerk", "s3cret");

        Assert.Throws<AccessDeniedException>(() => Account.Create(new UserInfo { Name = "eve", Password = "x" }, false, clerk));
        TrusteeInfo self = Trustee.GetInfo("clerk", clerk);
        // clerk may read its own trustee record, but raising its own privileges is refused at
        // Save.
        self.Privileges = Privileges.Trustee;
        Assert.Throws<AccessDeniedException>(() => self.Save());
        // Unknown trustee and group names give ObjectNotFoundException even to the administrator.
        Assert.Throws<ObjectNotFoundException>(() => Trustee.GetInfo("nobody", admin));
        Assert.Throws<ObjectNotFoundException>(() => Account.AddMembersToGroup("nogroup", new[] { "clerk" }, admin));
    }

    [Fact]
    public void GrantsInheritableEntryRightsAndReadsEffectiveRights()
    {
        int folderId = Folder.Create(Folder.GetRootFolder(admin), "Cases", EntryNameOption.None, admin);
        int docId = Document.Create("\\Cases\\c1", null, EntryNameOption.None, admin);
        AccountReference clerkRef = new AccountReference("clerk", admin);
        FolderInfo folder = Folder.GetFolderInfo(folderId, admin);
        EntrySecurity security = folder.GetAccessControl();
        // The allow rule carries ObjectInherit, so it passes down to documents in the folder; the
        // Annotate deny has no inheritance flags, so it holds on the folder alone.
        security.AddAccessRule(new EntryAccessRule(clerkRef, EntryRights.Browse | EntryRights.Read | EntryRights.Annotate,
            InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new EntryAccessRule(clerkRef, EntryRights.Annotate, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Deny));
        folder.SetAccessControl(security);
        folder.Save();

        // GetAccessRules(true, false) asks for explicit rules only, so just the two rules added
        // here are read back.
        EntryAccessRule[] rules = Folder.GetFolderInfo(folderId, admin).GetAccessControl()
            .GetAccessRules(true, false).Cast<EntryAccessRule>().ToArray();
        Assert.Equal(2, rules.Length);
        Assert.All(rules, r => Assert.Equal("clerk", r.AccountReference.AccountName));
        // The document gets all three inherited allows. On the folder the explicit deny removes
        // Annotate, which leaves Browse and Read.
        Assert.Equal(EntryRights.Browse | EntryRights.Read | EntryRights.Annotate, Entry.GetEffectiveRights(docId, clerkRef, admin));
        Assert.Equal(EntryRights.Browse | EntryRights.Read, Entry.GetEffectiveRights(folderId, clerkRef, admin));

        Session clerk = LogIn("clerk", "s3cret");
        // clerk can ask its own effective rights through the session-only overload, but it cannot
        // read the document's access control.
        Assert.Equal(EntryRights.Browse | EntryRights.Read | EntryRights.Annotate, Entry.GetEffectiveRights(docId, clerk));
        Assert.Throws<AccessDeniedException>(() => Entry.GetAccessControl(docId, clerk));
    }

    [Fact]
    public void ResettingOnePrincipalsRuleKeepsTheRulesOfOthers()
    {
        int folderId = Folder.Create(Folder.GetRootFolder(admin), "Shared", EntryNameOption.None, admin);
        AccountReference clerkRef = new AccountReference("clerk", admin);
        AccountReference adminRef = new AccountReference("admin", admin);
        FolderInfo folder = Folder.GetFolderInfo(folderId, admin);
        EntrySecurity security = folder.GetAccessControl();
        security.AddAccessRule(new EntryAccessRule(adminRef, EntryRights.Browse | EntryRights.Read, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new EntryAccessRule(clerkRef, EntryRights.Browse | EntryRights.Read, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        // ResetAccessRule replaces clerk's rule with the given one and leaves admin's untouched,
        // so clerk drops from Browse and Read to Browse.
        security.ResetAccessRule(new EntryAccessRule(clerkRef, EntryRights.Browse, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        folder.SetAccessControl(security);
        folder.Save();

        // Sorting by account name keeps the check independent of the order in which the server
        // returns rules.
        EntryAccessRule[] rules = Folder.GetFolderInfo(folderId, admin).GetAccessControl()
            .GetAccessRules(true, false).Cast<EntryAccessRule>().OrderBy(r => r.AccountReference.AccountName).ToArray();
        Assert.Equal(new[] { "admin", "clerk" }, rules.Select(r => r.AccountReference.AccountName).ToArray());
        Assert.Equal(new[] { EntryRights.Browse | EntryRights.Read, EntryRights.Browse }, rules.Select(r => r.EntryRights).ToArray());
    }

    [Fact]
    public void SetsFieldTemplateVolumeAndTagAccessControl()
    {
        // The field is created first because the template adds it by name.
        Field.Create(new FieldInfo(FieldType.String) { Name = "Vendor", Length = 40 }, false, admin);
        TemplateInfo template = new TemplateInfo(admin) { Name = "Invoice" };
        template.AddField("Vendor");
        Template.Create(template, false, admin);
        AccountReference clerkRef = new AccountReference("clerk", admin);

        // Each kind of object has its own security and rule types: fetched by name, changed, and
        // written back with SetAccessControl, with no separate Save.
        FieldSecurity field = Field.GetAccessControl("Vendor", admin);
        field.AddAccessRule(new FieldAccessRule(clerkRef, FieldRights.ReadValue | FieldRights.SetValue, AccessControlType.Allow));
        Field.SetAccessControl("Vendor", field, admin);
        TemplateSecurity pset = Template.GetAccessControl("Invoice", admin);
        pset.AddAccessRule(new TemplateAccessRule(clerkRef, TemplateRights.ReadDefinition, AccessControlType.Allow));
        Template.SetAccessControl("Invoice", pset, admin);
        // The DEFAULT volume is used without being created in this test.
        VolumeSecurity volume = Volume.GetAccessControl("DEFAULT", admin);
        volume.AddAccessRule(new VolumeAccessRule(clerkRef, VolumeRights.Read, AccessControlType.Allow));
        Volume.SetAccessControl("DEFAULT", volume, admin);
        // Rules on a tag carry FeatureRights, as read back from TagEntryAccessRule below.
        Tag.Create(new TagInfo { Name = "Secret", IsSecure = true }, false, admin);
        TagEntrySecurity tag = Tag.GetAccessControl("Secret", admin);
        tag.AddAccessRule(new TagEntryAccessRule(clerkRef, FeatureRights.Print, AccessControlType.Allow));
        Tag.SetAccessControl("Secret", tag, admin);

        Session clerk = LogIn("clerk", "s3cret");
        // Effective rights seen through clerk's own session match exactly what each rule granted.
        Assert.Equal(FieldRights.ReadValue | FieldRights.SetValue, Field.GetEffectiveRights("Vendor", clerk));
        Assert.Equal(TemplateRights.ReadDefinition, Template.GetEffectiveRights("Invoice", clerk));
        Assert.Equal(VolumeRights.Read, Volume.GetEffectiveRights("DEFAULT", clerk));
        Assert.Equal(1, Field.GetAccessControl("Vendor", admin).GetAccessRules(true, false).Count);
        Assert.Equal(FeatureRights.Print, ((TagEntryAccessRule)Tag.GetAccessControl("Secret", admin).GetAccessRules(true, false)[0]).FeatureRights);
        // clerk holds SetValue on the field but may not change its access control.
        Assert.Throws<AccessDeniedException>(() => Field.SetAccessControl("Vendor", field, clerk));
    }

    [Fact]
    public void AClientPermissionIntersectedWithAnUnrestrictedOneKeepsItsEntries()
    {
        // The unrestricted permission covers everything, so intersecting it with the restricted
        // one in either order gives back the restricted entries, compared as XML.
        ObnevioClientPermission restricted = new ObnevioClientPermission();
        restricted.AddRepository(ObnevioRepositoryAccess.Retrieval, "127.0.0.1", "Repository");
        ObnevioClientPermission unrestricted = new ObnevioClientPermission(PermissionState.Unrestricted);
        Assert.Equal(restricted.ToXml().ToString(), unrestricted.Intersect(restricted).ToXml().ToString());
        Assert.Equal(restricted.ToXml().ToString(), restricted.Intersect(unrestricted).ToXml().ToString());
    }

    [Fact]
    public void AClientPermissionsUnionGrantsWhatEitherSideGrants()
    {
        ObnevioClientPermission readAndFull = new ObnevioClientPermission();
        readAndFull.AddRepository(ObnevioRepositoryAccess.Retrieval | ObnevioRepositoryAccess.Full, "127.0.0.1", "Repository");
        ObnevioClientPermission readAll = new ObnevioClientPermission();
        readAll.AddRepository(ObnevioRepositoryAccess.Retrieval, "127.0.0.1", "*");
        // The union contains each side, whether the repository is named or given as the *
        // wildcard.
        Assert.True(readAndFull.IsSubsetOf(readAndFull.Union(readAll)));
        Assert.True(readAll.IsSubsetOf(readAndFull.Union(readAll)));

        ObnevioClientPermission read = new ObnevioClientPermission();
        read.AddRepository(ObnevioRepositoryAccess.Retrieval, "127.0.0.1", "Repository");
        ObnevioClientPermission fullAll = new ObnevioClientPermission();
        fullAll.AddRepository(ObnevioRepositoryAccess.Full, "127.0.0.1", "*");
        ObnevioClientPermission full = new ObnevioClientPermission();
        full.AddRepository(ObnevioRepositoryAccess.Full, "127.0.0.1", "Repository");
        // Full on the named repository is a subset of Full on *. It stays a subset of a union in
        // which the other side grants only Retrieval on that repository.
        Assert.True(full.IsSubsetOf(fullAll));
        Assert.True(full.IsSubsetOf(read.Union(fullAll)));
    }

    [Fact]
    public void AClientPermissionsCopyChangesApartFromIt()
    {
        // Adding to the result of Copy leaves the original's XML as it was, so the copy holds its
        // own entries.
        ObnevioClientPermission original = new ObnevioClientPermission();
        original.AddRepository(ObnevioRepositoryAccess.Retrieval, "127.0.0.1", "Repository");
        string xml = original.ToXml().ToString();
        ((ObnevioClientPermission)original.Copy()).AddRepository(ObnevioRepositoryAccess.Full, "127.0.0.1", "Repository");
        Assert.Equal(xml, original.ToXml().ToString());
    }

    [Fact]
    public void AClientPermissionWithNoEntriesIsReadBackFromItsXml()
    {
        // A permission with no entries round-trips through ToXml and FromXml to the same XML.
        ObnevioClientPermission none = new ObnevioClientPermission();
        ObnevioClientPermission read = new ObnevioClientPermission();
        read.FromXml(none.ToXml());
        Assert.Equal(none.ToXml().ToString(), read.ToXml().ToString());
    }

    [Fact]
    public void CreatesReadsChangesAndDeletesClassificationLevels()
    {
        // Levels are made by saving a new ClassificationLevelInfo; LevelNumber is the key that
        // GetInfo and Delete take.
        ClassificationLevelInfo secret = new ClassificationLevelInfo(admin) { LevelNumber = 3, Name = "Secret", Description = "Need to know" };
        secret.Save();
        new ClassificationLevelInfo(admin) { LevelNumber = 1, Name = "Public" }.Save();

        // The levels are listed as Public then Secret, not in creation order.
        Assert.Equal(new[] { "Public", "Secret" }, ClassificationLevel.Enum(admin).Select(l => l.Name).ToArray());
        ClassificationLevelInfo read = ClassificationLevel.GetInfo(3, admin);
        Assert.Equal("Need to know", read.Description);
        // Renaming and saving keeps the level under the same number.
        read.Name = "Top secret";
        read.Save();
        Assert.Equal("Top secret", ClassificationLevel.GetInfo(3, admin).Name);

        ClassificationLevel.Delete(3, admin);
        Assert.Throws<ObjectNotFoundException>(() => ClassificationLevel.GetInfo(3, admin));
        Assert.Throws<AccessDeniedException>(() => new ClassificationLevelInfo(LogIn("clerk", "s3cret")) { LevelNumber = 2, Name = "Internal" }.Save());
    }

    [Fact]
    public void SearchesADirectoryThroughAnLdapProfileAndTakesItsAccountsIn()
    {
        // The LDIF holds an organizational unit with two persons under it, only the first having a
        // mail value, plus a group at the base. The file is deleted as soon as LoadDirectory has
        // read it.
        string ldif = Path.GetTempFileName();
        File.WriteAllText(ldif,
            "dn: ou=People,dc=example,dc=com\nobjectClass: organizationalUnit\nou: People\n\n" +
            "dn: cn=Jane Doe,ou=People,dc=example,dc=com\nobjectClass: inetOrgPerson\nobjectClass: person\ncn: Jane Doe\nmail: jane@example.com\n\n" +
            "dn: cn=John Roe,ou=People,dc=example,dc=com\nobjectClass: person\ncn: John Roe\n\n" +
            "dn: cn=Auditors,dc=example,dc=com\nobjectClass: groupOfNames\ncn: Auditors\n");
        server.LoadDirectory(ldif);
        File.Delete(ldif);
        // The returned profile supplies the Id and the searcher used by both searches below.
        LdapServerProfileInfo profile = LdapServerProfile.Create(new LdapServerProfileInfo
        {
            Name = "Corp", ServerName = "ldap.example.com", DistinguishedNameBase = "dc=example,dc=com", Port = 389,
        }, admin);
        Assert.Equal(new[] { "Corp" }, LdapServerProfile.EnumLdapServerProfiles(admin).Select(p => p.Name).ToArray());
        Assert.Equal("ldap.example.com", LdapServerProfile.GetInfo("Corp", admin).ServerName);

        LfDirectorySearcher searcher = profile.GetSearcher();
        // The filter matches persons whose cn starts with J and ends with e, which is both persons
        // and not the group. LoadProperties makes results carry attributes such as mail.
        searcher.Filter = "(&(objectClass=person)(cn=J*e))";
        searcher.LoadProperties = true;
        LfSearchResultCollection found = searcher.FindAll();
        Assert.Equal(new[] { "cn=Jane Doe,ou=People,dc=example,dc=com", "cn=John Roe,ou=People,dc=example,dc=com" }, found.Select(e => e.DistinguishedName).ToArray());
        Assert.Equal(DirectoryEntryType.User, found[0].DirectoryEntryType);
        Assert.Equal("jane@example.com", found[0].Properties["mail"][0]);
        // FindChildren returns only the direct children of the base, the unit as a Location and
        // the group as a Group, and not the persons under the unit.
        LfSearchResultCollection top = new LfDirectorySearcher(admin)
        {
            LdapServerProfileId = profile.Id, SearchRoot = new LfDirectoryEntry(profile.Id, "dc=example,dc=com"),
        }.FindChildren();
        Assert.Equal(new[] { DirectoryEntryType.Location, DirectoryEntryType.Group }, top.Select(e => e.DirectoryEntryType).ToArray());

        // Resolving by mail value gives an LDAP trustee whose SID passes IsLdapAccountSid.
        AccountReference jane = new AccountReference("jane@example.com", admin);
        Assert.Equal(TrusteeType.LdapAccount, jane.TrusteeType);
        Assert.True(AccountReference.IsLdapAccountSid(jane.ToSecurityIdentifier()));
        Account.Create(new GroupInfo { Name = "Reviewers" }, false, admin);
        // Added to a repository group by distinguished name, the member comes back with the same
        // SID and marked as a user.
        Account.AddMembersToGroup("Reviewers", new[] { jane.AccountName }, admin);
        AccountReference member = Account.EnumGroupMembers("Reviewers", admin).Single();
        Assert.Equal(jane.ToSecurityIdentifier(), member.ToSecurityIdentifier());
        Assert.True(member.IsUser);

        LdapServerProfile.Delete("Corp", admin);
        Assert.Throws<ObjectNotFoundException>(() => LdapServerProfile.GetInfo("Corp", admin));
    }

    /// <summary>
    /// Creates a document with the content "terms" and saves one admin signature over it with the
    /// given certificate, returning the document id. No Value is set here, unlike the time-stamp
    /// test, which computes its own.
    /// </summary>
    private int SignedDocument(X509Certificate2 certificate)
    {
        int docId = Document.Create("\\contract", null, EntryNameOption.None, admin);
        WriteEdoc(Document.GetDocumentInfo(docId, admin), "terms");
        DocumentSignatureInfo signature = new DocumentSignatureInfo(docId, admin)
        {
            Certificate = certificate, Method = DocumentSignature.RSA_SHA256, Comments = "Approved",
        };
        signature.Save();
        return docId;
    }

    [Fact]
    public void SignsADocumentListsAndVerifiesItsSignatures()
    {
        // The certificate is self-signed, and verification runs with IgnoreKeyValidity.
        int docId = SignedDocument(TestCertificate());

        DocumentSignatureInfo signature = DocumentSignature.GetSignatures(docId, admin).Single();
        Assert.Equal(admin.UserIdentity, signature.Signer);
        Assert.Equal("Approved", signature.Comments);
        Assert.False(signature.IsCounterSignature);
        Assert.Equal(VerificationStatus.Success, signature.Verify(new SignatureVerificationOptions { VerificationFlags = SignatureVerificationFlags.IgnoreKeyValidity }));

        DocumentSignature.Delete(signature.Id, true, admin);
        Assert.Empty(DocumentSignature.GetSignatures(docId, admin));
    }

    [Fact]
    public void ASignatureOfAChangedDocumentIsInvalid()
    {
        int docId = SignedDocument(TestCertificate());
        // Rewriting the content after signing makes the stored signature verify as Invalid rather
        // than throw.
        WriteEdoc(Document.GetDocumentInfo(docId, admin), "other terms");

        DocumentSignatureInfo signature = DocumentSignature.GetSignatures(docId, admin).Single();
        Assert.Equal(VerificationStatus.Invalid, signature.Verify(new SignatureVerificationOptions { VerificationFlags = SignatureVerificationFlags.IgnoreKeyValidity }));
    }

    [Fact]
    public void KeepsCertificatesOfTrusteesInTheCertificateStore()
    {
        X509Certificate2 certificate = TestCertificate();
        LfCertificateStore store = new LfCertificateStore(admin);
        // The store ties each certificate to a SID and finds it by thumbprint. Adding the same
        // certificate again is a duplicate, and after removal GetCertificate gives null.
        store.AddCertificate(certificate, admin.UserIdentity, false);

        MireVio509CertificateCollection own = store.GetCertificates(admin.UserIdentity);
        Assert.Equal(1, own.Count);
        Assert.Equal(certificate.Thumbprint, own[0].Certificate.Thumbprint);
        Assert.Equal(admin.UserIdentity, store.GetCertificate(certificate.Thumbprint).AssociatedSid);
        Assert.Equal(1, store.GetAllCertificates().Count);
        Assert.Throws<DuplicateObjectException>(() => store.AddCertificate(certificate, admin.UserIdentity, false));
        Assert.True(store.RemoveCertificate(certificate.Thumbprint));
        Assert.Null(store.GetCertificate(certificate.Thumbprint));
    }

    [Fact]
    public void WritesCustomAuditEventsAndReadsTheAuditLogWithOptions()
    {
        // The reason is saved first so that it has an Id, which the event records; event data is
        // set by key.
        CustomAuditReason reason = new CustomAuditReason(admin) { EventName = "Inspection" };
        reason.Save();
        CustomAuditEvent inspection = new CustomAuditEvent(reason, admin);
        inspection["Inspector"] = "Kim";
        inspection.ReportAuditEvent();
        Account.Create(new GroupInfo { Name = "Auditors" }, false, admin);

        string path = Path.GetTempFileName();
        // The log is filtered to the Custom class in format version 1, so the custom event is the
        // only record, and the next ReadAuditEvent returns null.
        using (Stream contents = Auditing.GetLogContents(new AuditLogOptions { AuditFilterMask = AuditClasses.Custom, MaxLogFormatVersion = 1 }, admin))
        using (FileStream file = File.Create(path))
        {
            contents.CopyTo(file);
        }
        using (AuditRecordReader reader = new AuditRecordReader(path))
        {
            AuditRecordHeader header;
            byte[] data = reader.ReadAuditEvent(out header);
            Assert.Equal(AuditEventType.CustomAudit, header.EventType);
            Assert.Equal("admin", header.UserName);
            // Event data starts with the reason Id as a four-byte integer.
            Assert.Equal(reason.Id, BitConverter.ToInt32(data, 0));
            // The data bag: the key's byte count in two bytes, then the key.
            Assert.Equal(18, BitConverter.ToInt16(data, 4));
            // The key's length is the byte at offset 6, and its text starts at offset 7.
            Assert.Equal("Inspector", Encoding.UTF8.GetString(data, 7, data[6]));
            Assert.Null(reader.ReadAuditEvent(out header));
        }
        // MoveNext steps over a whole record to the next one.
        using (Stream contents = Auditing.GetCurrentLogContents(1, admin))
        using (FileStream file = File.Create(path))
        {
            contents.CopyTo(file);
        }
        using (AuditRecordReader reader = new AuditRecordReader(path))
        {
            AuditRecordHeader first, second;
            // Two records are read, then Reset goes back to the start. MoveNext skips the first
            // record, so the next read returns the second, matched by EventId.
            reader.ReadAuditEvent(out first);
            reader.ReadAuditEvent(out second);
            reader.Reset();
            Assert.True(reader.MoveNext());
            Assert.NotNull(reader.ReadAuditEvent(out first));
            Assert.Equal(second.EventId, first.EventId);
        }
        File.Delete(path);

        // Rolling over archives the current log, whose first and last event ids span two events.
        // Deleting the archive leaves none.
        Auditing.RolloverCurrentLog(admin);
        AuditLog archived = Auditing.EnumArchivedAuditLogs(admin).Single();
        Assert.Equal(2, archived.LastEventId - archived.FirstEventId + 1);
        archived.Delete();
        Assert.Empty(Auditing.EnumArchivedAuditLogs(admin));
        // Deleting the archived log leaves saved custom reasons in place.
        Assert.Equal(new[] { "Inspection" }, new CustomAuditReasonReader(admin).Select(r => r.EventName).ToArray());
        Assert.Throws<AccessDeniedException>(() => Auditing.GetCurrentLogContents(LogIn("clerk", "s3cret")));
    }

    [Fact]
    public void ASignatureTellsTheVersionItSigned()
    {
        // One check-out and check-in happens before signing and one after. The signature keeps the
        // version current when it was saved, 2, not the later one.
        int docId = Document.Create("\\minutes", null, EntryNameOption.None, admin);
        DocumentInfo document = Document.GetDocumentInfo(docId, admin);
        document.PutUnderVersionControl();
        document.CheckOut();
        document.CheckIn();
        new DocumentSignatureInfo(docId, admin) { Certificate = TestCertificate(), Method = DocumentSignature.RSA_SHA256 }.Save();
        document.CheckOut();
        document.CheckIn();

        Assert.Equal(2, DocumentSignature.GetSignatures(docId, admin).Single().Version);
    }

    [Fact]
    public void VerifiesASignaturesTimeStampAgainstTheSignatureValue()
    {
        // This signature is computed here: ComputeHash gives the hash and algorithm name, the
        // PKCS#1 formatter signs that hash with the certificate's private key, and the token is
        // made over the resulting Value.
        X509Certificate2 certificate = TestCertificate();
        int docId = SignedDocument(certificate);
        DocumentSignatureInfo stamped = new DocumentSignatureInfo(docId, admin) { Certificate = certificate, Method = DocumentSignature.RSA_SHA256 };
        string method;
        byte[] hash = stamped.ComputeHash(out method);
        RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(certificate.PrivateKey);
        formatter.SetHashAlgorithm(method);
        stamped.Value = formatter.CreateSignature(hash);
        stamped.DigitalTimestamp = TimeStampToken(stamped.Value);
        stamped.Save();
        // This one carries a token over the hash instead of the signature value.
        DocumentSignatureInfo misstamped = new DocumentSignatureInfo(docId, admin) { Certificate = certificate, Method = DocumentSignature.RSA_SHA256, DigitalTimestamp = TimeStampToken(hash) };
        misstamped.Save();
        ServerTimeStampAuthority authority = new ServerTimeStampAuthority(new Server("127.0.0.1", server.Port));

        Assert.True(stamped.VerifyTimestamp(authority));
        // The mismatched token and the first listed signature each fail with their own error code.
        Assert.Equal(9000, Assert.ThrowsAny<ObnevioRepositoryException>(() => misstamped.VerifyTimestamp(authority)).ErrorCode);
        Assert.Equal(9028, Assert.ThrowsAny<ObnevioRepositoryException>(() => DocumentSignature.GetSignatures(docId, admin).First().VerifyTimestamp(authority)).ErrorCode);

        // A profile named in the path has to exist and be enabled.
        server.AddWindowsUser(Environment.UserName);
        // The current OS user is registered just above so that this Server connection can manage
        // time-stamp authority profiles; it is disposed at the end of the block.
        using (Server windows = new Server("127.0.0.1", server.Port))
        {
            // Saved without IsEnabled, the profile fails with the same code as the mismatched
            // token; once enabled and saved again, verification succeeds.
            ServerTimeStampAuthority clock = new ServerTimeStampAuthority(windows) { Name = "Clock", TSAPath = "http://tsa.example.org" };
            clock.Save();
            Assert.Equal(9000, Assert.ThrowsAny<ObnevioRepositoryException>(() => stamped.VerifyTimestamp(clock)).ErrorCode);
            clock.IsEnabled = true;
            clock.Save();
            Assert.True(stamped.VerifyTimestamp(clock));
            // The profile is the only authority listed. Delete marks it and Save removes it, after
            // which the old object is reported not found.
            ServerTimeStampAuthority gone = windows.GetAllTimeStampAuthorities().Cast<ServerTimeStampAuthority>().Single();
            gone.Delete();
            gone.Save();
            Assert.Throws<ObjectNotFoundException>(() => stamped.VerifyTimestamp(clock));
        }
    }

    [Fact]
    public void KeepsAuditReasonsAndRecordsAReportedEventWithItsReason()
    {
        AccountReference clerkRef = new AccountReference("clerk", admin);
        // Reasons are kept per trustee and event type. Saving printing again updates its text
        // instead of adding a second print reason.
        AuditReason printing = Auditing.CreateAuditReason(clerkRef, AuditEventType.PrintDocument, admin);
        printing.ReasonText = "For the file";
        printing.Save();
        AuditReason viewing = Auditing.CreateAuditReason(clerkRef, AuditEventType.ViewDocument, admin);
        viewing.ReasonText = "To check";
        viewing.Save();
        printing.ReasonText = "For the records";
        printing.Save();
        int docId = Document.Create("\\report", null, EntryNameOption.None, admin);
        Session clerk = LogIn("clerk", "s3cret");
        // The event names the print reason's Id; its Comment is stored after the reason text.
        new AuditEvent(AuditEventType.PrintDocument, clerk) { EntryId = docId, AuditReasonId = printing.Id, Comment = "2 copies" }.ReportAuditEvent();

        Assert.Equal(new[] { "For the records" }, Auditing.GetAuditReasons("clerk", AuditEventType.PrintDocument, admin).Select(r => r.ReasonText).ToArray());
        SecurityIdentifier windows = new SecurityIdentifier("S-1-5-21-100-200-300-1001");
        Auditing.CreateAuditReason(windows, AuditEventType.PrintDocument, admin);
        // The reason for an unregistered Windows SID is listed even though Save was never called
        // on it.
        Assert.Equal(new[] { windows }, Auditing.GetAuditReasons(windows, AuditEventType.PrintDocument, admin).Select(r => r.Trustee).ToArray());
        // An AuditReason built from an Id is filled by Refresh(false).
        AuditReason read = new AuditReason(viewing.Id, admin);
        read.Refresh(false);
        Assert.Equal(AuditEventType.ViewDocument, read.AuditEventType);
        Assert.Equal(clerkRef.ToSecurityIdentifier(), read.Trustee);
        // Reporting an export event with a print reason's Id fails with its own error code.
        Assert.Equal(9126, Assert.ThrowsAny<ObnevioRepositoryException>(() =>
            new AuditEvent(AuditEventType.ExportDocument, clerk) { EntryId = docId, AuditReasonId = printing.Id }.ReportAuditEvent()).ErrorCode);
        // Delete marks the reason and Save removes it, so a fresh Refresh by its Id throws not
        // found.
        read.Delete();
        read.Save();
        Assert.Throws<ObjectNotFoundException>(() => new AuditReason(viewing.Id, admin).Refresh(false));
        string path = Path.GetTempFileName();
        // Filtered to the Export class and this document, the log returns clerk's print event,
        // whose data is the reason text and the comment joined by a newline, in UTF-16.
        using (Stream contents = Auditing.GetLogContents(new AuditLogOptions { AuditFilterMask = AuditClasses.Export, EntryIds = new[] { docId }, MaxLogFormatVersion = 1 }, admin))
        using (FileStream file = File.Create(path))
        {
            contents.CopyTo(file);
        }
        using (AuditRecordReader reader = new AuditRecordReader(path))
        {
            AuditRecordHeader header;
            Assert.Equal("For the records\n2 copies", Encoding.Unicode.GetString(reader.ReadAuditEvent(out header)));
            Assert.Equal(AuditEventType.PrintDocument, header.EventType);
            Assert.Equal("clerk", header.UserName);
        }
        File.Delete(path);
    }
}
