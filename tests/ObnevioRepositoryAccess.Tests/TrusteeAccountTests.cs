/*
 * Checks the data a trustee carries besides privileges: named-user status, attributes, watermarks,
 * tags, Windows and directory account security, account links and log-on grants. Each test makes a
 * change with the admin session, reads it back through a fresh lookup, and then shows that "clerk"
 * is refused the same change. xUnit builds a new instance for every test, so the constructor
 * starts a new server and logs admin in each time, and the inherited Dispose stops that server.
 * Reading back through new GetInfo or enumeration calls, rather than the saved object, checks what
 * the server stored and not the client's copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Admin;
using Obnevio.RepositoryAccess.Audit;
using Xunit;

/// <summary>
/// What trustees are given besides their privileges: named-user status, attributes, watermarks
/// and tags; Windows accounts (known by their SIDs) and directory accounts, their security,
/// links and log-on access. Run from Session against the stand-in repository server; "admin" is
/// the repository's administrator, "clerk" holds no privileges.
/// </summary>
public class TrusteeAccountTests : RepositoryServerTest
{
    /// <summary>
    /// Two Windows account SIDs that are never registered with the server, so these accounts are
    /// reached only by SID. They start unsecured, as the Windows-account security test checks
    /// before it sets anything on the first one.
    /// </summary>
    private static readonly SecurityIdentifier Alice = new SecurityIdentifier("S-1-5-21-100-200-300-1001");
    private static readonly SecurityIdentifier Bob = new SecurityIdentifier("S-1-5-21-100-200-300-1002");

    /// <summary>
    /// Administrator session opened once per test. Privileged calls pass it, while refusals are
    /// shown through separate clerk sessions from LogIn.
    /// </summary>
    private readonly Session admin;

    public TrusteeAccountTests()
    {
        // Start has to come before LogIn, because Registration reads server.Port, and port 0 only
        // becomes a real port once the server is running. Each user string has the form
        // name:password.
        Start(TimeSpan.FromMinutes(15), "admin:secret", "clerk:s3cret");
        admin = LogIn("admin", "secret");
    }

    private ObnevioNamedUser[] NamedUsers()
    {
        // Reads the named-user list through its own Server connection to the test port rather than
        // through a session, so it reflects only what the server stored.
        return new ObnevioNamedUserDatabase(new Server("127.0.0.1", server.Port)).GetObnevioNamedUserCollection().ToArray();
    }

    [Fact]
    public void KeepsAUsersNamedUserStatus()
    {
        // GetInfo returns AccountInfo; for a repository user such as clerk the cast to UserInfo
        // holds and exposes NamedUserStatus, which starts at ReadWrite.
        UserInfo clerk = (UserInfo)Account.GetInfo("clerk", admin);
        Assert.Equal(NamedUserStatus.ReadWrite, clerk.NamedUserStatus);
        clerk.NamedUserStatus = NamedUserStatus.ReadOnly;
        clerk.Save();

        // The re-read proves Save reached the server. The named-user database shows ReadOnly
        // through its ReadOnly flag and links the entry to the repository name given to Start.
        Assert.Equal(NamedUserStatus.ReadOnly, ((UserInfo)Account.GetInfo("clerk", admin)).NamedUserStatus);
        ObnevioNamedUser named = NamedUsers().Single(u => u.Name == "clerk");
        Assert.True(named.ReadOnly);
        Assert.Equal("Repository", named.RepositoryName);

        // Setting None takes clerk off the named-user list altogether, so only admin is left
        // rather than an entry with a third status.
        clerk.NamedUserStatus = NamedUserStatus.None;
        clerk.Save();
        Assert.Equal(new[] { "admin" }, NamedUsers().Select(u => u.Name).ToArray());
        // clerk can read its own account, but the change is refused only at Save, not at the
        // property setter.
        UserInfo self = (UserInfo)Account.GetInfo("clerk", LogIn("clerk", "s3cret"));
        self.NamedUserStatus = NamedUserStatus.ReadWrite;
        Assert.Throws<AccessDeniedException>(() => self.Save());
    }

    [Fact]
    public void KeepsAttributesOfRepositoryAndWindowsAccounts()
    {
        AccountReference clerk = new AccountReference("clerk", admin);
        TrusteeAttributeCollection attributes = Trustee.GetAttributes(clerk, admin);
        // Attributes are edited locally and sent by Save. A removal made after a save is persisted
        // too, leaving a count of 1.
        attributes.Add("Employee ID", "42");
        // The backslash in the value checks that it is stored and returned unchanged.
        attributes["Cost Code"] = "A\\7";
        attributes.Save();
        attributes.Remove("Employee ID");
        attributes.Save();
        Assert.Equal(1, attributes.Count);
        attributes.Remove("Cost Code");
        // Removing a key and setting it again before any save leaves one entry holding the value,
        // not two.
        attributes["Cost Code"] = "A\\7";
        Assert.Equal("A\\7", attributes["Cost Code"]);
        Assert.Equal(1, attributes.Count);
        attributes.Save();

        TrusteeAttributeCollection read = Trustee.GetAttributes(clerk, admin);
        // The lower-case key finds "Cost Code", so attribute names are matched without regard to
        // case.
        Assert.Equal("A\\7", read["cost code"]);
        Assert.False(read.ContainsKey("Employee ID"));
        // The overload that takes a name returns only that attribute; for a removed name it comes
        // back empty rather than throwing.
        Assert.Empty(Trustee.GetAttributes(clerk, "Employee ID", admin));

        // A Windows account gets attributes by SID alone, and they show up through its TrusteeInfo
        // as well.
        TrusteeAttributeCollection windows = Trustee.GetAttributes(Alice, admin);
        windows["Office"] = "Berlin";
        windows.Save();
        Assert.Equal("Berlin", Trustee.GetInfo(Alice, admin).GetAttributes()["Office"]);
        // clerk may open an attribute collection for its own account, but its Save is refused.
        TrusteeAttributeCollection byClerk = Trustee.GetAttributes(clerk, LogIn("clerk", "s3cret"));
        byClerk["Cost Code"] = "B";
        Assert.Throws<AccessDeniedException>(() => byClerk.Save());
    }

    [Fact]
    public void KeepsWatermarksAndTagsOfATrustee()
    {
        // Watermarks and tags are queued on the TrusteeInfo and written together by one Save on
        // the group's record.
        Account.Create(new GroupInfo { Name = "Staff" }, false, admin);
        TagInfo secret = Tag.Create(new TagInfo { Name = "Secret", IsSecure = true }, false, admin);
        TrusteeInfo staff = Trustee.GetInfo("Staff", admin);
        staff.AddWatermark("CONFIDENTIAL");
        staff.AssignTag(secret);
        staff.Save();

        TrusteeInfo read = Trustee.GetInfo("Staff", admin);
        Assert.Equal(new[] { "CONFIDENTIAL" }, read.GetWatermarks().ToArray());
        // Looking up by SID sees the same assignment, and the tag keeps the IsSecure flag it was
        // created with.
        AssignedTag tag = Trustee.GetAssignedTags(staff.Sid, admin).Single();
        Assert.Equal("Secret", tag.TagName);
        Assert.True(tag.IsSecure);
        // A tag unassigned and assigned again before saving stays among the trustee's tags.
        read.UnassignTag(secret);
        read.AssignTag(secret);
        Assert.Single(read.Tags);

        // Removing both and saving, then adding a watermark through the static call, shows two
        // things: the static call writes at once without a Save, and the earlier removal left
        // nothing behind.
        read.RemoveWatermark("CONFIDENTIAL");
        read.UnassignTag(secret);
        read.Save();
        Trustee.AddWatermark(staff.Sid, "DRAFT", admin);
        read = Trustee.GetInfo("Staff", admin);
        Assert.Equal(new[] { "DRAFT" }, read.GetWatermarks().ToArray());
        Assert.Empty(read.Tags);
        // Only one tag exists in this test, so secret.Id + 1 names no tag, and assigning it fails
        // as not found.
        Assert.Throws<ObjectNotFoundException>(() => Trustee.AssignTag(new AccountReference("Staff", admin), secret.Id + 1, admin));
        Assert.Throws<AccessDeniedException>(() => Trustee.AddWatermark(staff.Sid, "MINE", LogIn("clerk", "s3cret")));
    }

    [Fact]
    public void ComparingWindowsAccountNamesLooksTheAccountsUp()
    {
        AccountReference one = new AccountReference("NOWHERE\\nobody", admin);
        AccountReference two = new AccountReference("NOWHERE\\nobody", admin);
        // No such account is found here, which the look-up behind the comparison reports.
        Assert.Throws<ObnevioRepositoryException>(() => one == two);
        // CompareTo goes through the same look-up as ==, so it fails the same way.
        Assert.Throws<ObnevioRepositoryException>(() => one.CompareTo(two));
    }

    [Fact]
    public void DeletesTheSecurityOfAWindowsAccount()
    {
        // A plain tag, used only to show that deleting the security also clears tag assignments.
        TagInfo secret = Tag.Create(new TagInfo { Name = "Secret" }, false, admin);
        TrusteeInfo alice = Trustee.GetInfo(Alice, admin);
        // An unregistered SID still yields a WindowsAccount trustee, unsecured until something is
        // saved on it.
        Assert.Equal(TrusteeType.WindowsAccount, alice.TrusteeType);
        Assert.False(alice.IsSecured);
        alice.FeatureRights = FeatureRights.Print;
        alice.AssignTag(secret);
        alice.AddWatermark("DRAFT");
        // Saving feature rights, a tag and a watermark makes the account secured and puts it in
        // EnumAllWindowsAccounts.
        alice.Save();

        TrusteeInfo read = Trustee.GetInfo(Alice, admin);
        Assert.True(read.IsSecured);
        Assert.Equal(FeatureRights.Print, read.FeatureRights);
        Assert.Single(read.Tags);
        Assert.Equal(new[] { Alice }, Trustee.EnumAllWindowsAccounts(admin).Select(t => t.Sid).ToArray());

        // Delete only marks the record and Save carries it out. That clears feature rights, tags
        // and watermarks and drops the account from the secured list, while GetInfo still returns
        // an unsecured record.
        read.Delete();
        read.Save();
        read = Trustee.GetInfo(Alice, admin);
        Assert.False(read.IsSecured);
        Assert.Equal(FeatureRights.None, read.FeatureRights);
        Assert.Empty(read.Tags);
        Assert.Empty(Trustee.GetWatermarks(Alice, admin));
        Assert.Empty(Trustee.EnumAllWindowsAccounts(admin));
        Assert.Throws<AccessDeniedException>(() => Trustee.DeleteSecurity(Alice, LogIn("clerk", "s3cret")));
    }

    [Fact]
    public void GrantsDeniesRevokesAndLinksWindowsAccounts()
    {
        // Denying the second SID after granting both leaves it only in the denied list, and the
        // first SID only in the granted one.
        Repository.GrantLogOnAccess(new[] { Alice, Bob }, admin);
        Repository.DenyLogOnAccess(new[] { Bob }, admin);
        Assert.Equal(new[] { Alice }, Trustee.EnumGrantedWindowsAccounts(admin).Select(t => t.Sid).ToArray());
        Assert.Equal(new[] { Bob }, Trustee.EnumDeniedWindowsAccounts(admin).Select(t => t.Sid).ToArray());
        // Revoking removes the denial, leaving the denied list empty.
        Repository.RevokeLogOnAccess(new[] { Bob }, admin);
        Assert.Empty(Trustee.EnumDeniedWindowsAccounts(admin));
        // Registers the current OS user name with the server, so that Session.Create with no
        // credentials logs in as that Windows account. Its UserIdentity is the SID denied next.
        server.AddWindowsUser(Environment.UserName);
        Session windows = Session.Create(Registration);
        Repository.DenyLogOnAccess(new[] { windows.UserIdentity }, admin);
        // Once that SID is denied, a further credential-free log-on is refused.
        Assert.Throws<AccessDeniedException>(() => Session.Create(Registration));
        Assert.Equal(new[] { windows.UserIdentity }, Trustee.EnumDeniedWindowsAccounts(admin).Select(t => t.Sid).ToArray());
        Assert.Throws<AccessDeniedException>(() => Repository.GrantLogOnAccess(new[] { Bob }, LogIn("clerk", "s3cret")));

        // The link is kept on both sides: the account lists the first SID, and that SID resolves
        // back to clerk.
        AccountInfo clerk = Account.GetInfo("clerk", admin);
        clerk.LinkWindowsAccount(Alice);
        clerk.Save();
        Assert.Equal(new[] { Alice }, Account.GetInfo("clerk", admin).LinkedAccounts.ToArray());
        Assert.Equal(new[] { "clerk" }, Trustee.GetLinkedAccounts(Alice, admin).Select(a => a.AccountName).ToArray());
        Assert.Empty(Trustee.EnumInheritedGroups(Alice, admin));
        // Unlinking by account name and SID list takes effect with no Save.
        Account.UnlinkWindowsAccounts("clerk", new[] { Alice }, admin);
        Assert.Empty(Trustee.GetLinkedAccounts(Alice, admin));
    }

    [Fact]
    public void SecuresGrantsAndDeniesDirectoryAccountsWhichInheritTheirGroups()
    {
        // The LDIF nests groups: the first person is a member of Auditors, and Auditors is a
        // member of Staff. The file is needed only while LoadDirectory reads it.
        string ldif = Path.GetTempFileName();
        File.WriteAllText(ldif,
            "dn: cn=Jane Doe,dc=example,dc=com\nobjectClass: person\ncn: Jane Doe\nmail: jane@example.com\n\n" +
            "dn: cn=John Roe,dc=example,dc=com\nobjectClass: person\ncn: John Roe\nmail: john@example.com\n\n" +
            "dn: cn=Auditors,dc=example,dc=com\nobjectClass: groupOfNames\ncn: Auditors\nmember: cn=Jane Doe,dc=example,dc=com\n\n" +
            "dn: cn=Staff,dc=example,dc=com\nobjectClass: groupOfNames\ncn: Staff\nmember: cn=Auditors,dc=example,dc=com\n");
        server.LoadDirectory(ldif);
        File.Delete(ldif);
        // Directory accounts are referenced by their mail value. Their AccountName is compared
        // with LdapDistinguishedName below, so it holds the distinguished name.
        AccountReference jane = new AccountReference("jane@example.com", admin);
        AccountReference john = new AccountReference("john@example.com", admin);

        TrusteeInfo info = Trustee.GetInfo(jane, admin);
        Assert.False(info.IsSecured);
        info.FeatureRights = FeatureRights.Print;
        info.Save();
        // An audit reason tied to the directory account, later removed by DeleteSecurity along
        // with the rest of its security.
        Auditing.CreateAuditReason(jane, AuditEventType.PrintDocument, admin).Save();
        Assert.Equal(new[] { jane.AccountName }, Trustee.EnumSecuredLdapAccounts(admin).Select(t => t.LdapDistinguishedName).ToArray());
        TrusteeAttributeCollection attributes = Trustee.GetAttributes(jane, admin);
        attributes["Office"] = "Oslo";
        attributes.Save();
        Assert.Equal("Oslo", Trustee.GetAttributes(jane, admin)["Office"]);
        // Nesting is followed, so both groups are inherited: the direct one first, then the
        // enclosing one.
        Assert.Equal(new[] { "Auditors", "Staff" }, Trustee.EnumInheritedGroups(jane, admin).Select(g => g.LdapFriendlyName).ToArray());

        Repository.GrantLogOnAccess(new[] { jane, john }, admin);
        // DenyLogOnAccess also takes a single reference.
        Repository.DenyLogOnAccess(john, admin);
        Assert.Equal(new[] { jane.AccountName }, Trustee.EnumGrantedLdapAccounts(admin).Select(t => t.LdapDistinguishedName).ToArray());
        Assert.Equal(new[] { john.AccountName }, Trustee.EnumDeniedLdapAccounts(admin).Select(t => t.LdapDistinguishedName).ToArray());
        Repository.RevokeLogOnAccess(new[] { jane, john }, admin);
        Assert.Empty(Trustee.EnumGrantedLdapAccounts(admin));
        Assert.Empty(Trustee.EnumDeniedLdapAccounts(admin));
        Assert.Throws<AccessDeniedException>(() => Repository.DenyLogOnAccess(jane, LogIn("clerk", "s3cret")));

        // DeleteSecurity drops the account from the secured list and deletes its audit reasons as
        // well.
        Trustee.DeleteSecurity(jane, admin);
        Assert.Empty(Trustee.EnumSecuredLdapAccounts(admin));
        Assert.Empty(Auditing.GetAuditReasons(jane, AuditEventType.PrintDocument, admin));
    }
}
