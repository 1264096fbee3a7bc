using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Admin;
using Obnevio.RepositoryAccess.Email;
using Obnevio.Stubs.RepositoryServer;
using Xunit;

/// <summary>
/// Windows sign-in (Negotiate through the secur32 stand-in, whose token names the Linux user
/// running the tests) to the repository and to a Server session, and the Server administration
/// jobs, run against the stand-in server started with that user as its first Windows account.
/// </summary>
public class ServerAdministrationTests : RepositoryServerTest
{
    /// <summary>
    /// The account the Negotiate token names, and the server's first Windows account.
    /// </summary>
    private static readonly string Me = Environment.UserName;
    private Server admin;

    public ServerAdministrationTests()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        server.AddWindowsUser(Me);
        // A second Windows account that the server knows but that is no administrator until added.
        server.AddWindowsUser("OFFICE\\clerk");
        admin = new Server("127.0.0.1", server.Port);
    }

    public override void Dispose()
    {
        // Ends the Server session before the base teardown.
        admin.Dispose();
        base.Dispose();
    }

    private string[] RepositoryNames()
    {
        return admin.GetRepositories().Select(r => r.Name).ToArray();
    }

    [Fact]
    public void WindowsAccountLogsInToTheRepositoryWithNegotiate()
    {
        // No credentials: signs in with Negotiate as Me.
        session = Session.Create(Registration);

        Assert.True(session.IsAuthenticated);
        Assert.Equal(Me, session.UserName);
        Assert.Equal(Me, session.OSUserName);
        Assert.StartsWith("S-1-5-21-", session.UserIdentity.Value);
        FolderInfo folder = Folder.GetFolderInfo(Folder.Create(Folder.GetRootFolder(session), "Mine", EntryNameOption.None, session), session);
        Assert.Equal("\\Mine", folder.Path);
        Assert.Equal(Me, folder.Creator);

        // Log-on access given to the account's SID is the signing-in account's.
        Session basic = LogIn("admin", "secret");
        Repository.DenyLogOnAccess(new[] { session.UserIdentity }, basic);
        Assert.Throws<AccessDeniedException>(() => Session.Create(Registration));
        Repository.GrantLogOnAccess(new[] { session.UserIdentity }, basic);
        // Log-in works again; the session is logged out so it does not stay among the listed
        // sessions.
        Session.Create(Registration).LogOut();
    }

    [Fact]
    public void ServerSettingsAreSavedAndReportedBack()
    {
        Assert.True(admin.CheckHasAdministratorAccess());
        admin.SecurePort = 8443;
        admin.FlexibleLicensing = true;
        admin.AccessLogPath = "/var/log/repository";
        admin.TSAPath = "/var/tsa";
        admin.Save();
        // Refresh reads back what the server stored.
        admin.Refresh();

        Assert.Equal(8443, admin.SecurePort);
        Assert.True(admin.FlexibleLicensing);
        Assert.Equal("/var/log/repository", admin.AccessLogPath);
        Assert.Equal("/var/tsa", admin.TSAPath);
        Assert.Equal(server.Port, admin.Port);
        // Port stays the one the server started with; LfapiPort was never set.
        Assert.Equal(0, admin.LfapiPort);
    }

    [Fact]
    public void RepositoriesAreCreatedUnmountedDetachedAttachedAgainAndDeleted()
    {
        admin.CreateRepository("Archive", SqlDbmsType.SqlServer, "db1", "ArchiveDb", "sa", "pw", "/srv/archive", "", "localhost", 5049, "/srv/search", "DEFAULT", "/srv/vol", true);
        // Repositories are listed by name in alphabetical order.
        Assert.Equal(new[] { "Archive", "Repository" }, RepositoryNames());
        // Unmounting hides the repository but keeps it, so it can be mounted again; detaching
        // drops it, so mounting then fails.
        admin.UnmountRepository("Archive", UnmountRepositoryOptions.None);
        Assert.Equal(new[] { "Repository" }, RepositoryNames());
        admin.MountRepository("Archive");
        admin.DetachRepository("Archive", DetachRepositoryOptions.None);
        Assert.Equal(new[] { "Repository" }, RepositoryNames());
        Assert.Throws<ObjectNotFoundException>(() => admin.MountRepository("Archive"));

        // Attaches the detached repository's database under another name.
        admin.AttachRepository("Old", SqlDbmsType.SqlServer, "db1", "ArchiveDb", "sa", "pw", "/srv/archive", "", "localhost", 5049, "/srv/search");
        Assert.Equal(new[] { "Old", "Repository" }, RepositoryNames());
        Assert.Throws<DuplicateObjectException>(() => admin.CreateRepository("Old", SqlDbmsType.SqlServer, "db9", "Other", "", "", "", "", "", 0, "", "", "", true));
        // The name is new, but db1 and ArchiveDb are already in use by Old.
        Assert.Throws<DuplicateObjectException>(() => admin.CreateRepository("Second", SqlDbmsType.SqlServer, "db1", "ArchiveDb", "", "", "", "", "", 0, "", "", "", true));
        admin.DeleteRepository("Old", DeleteRepositoryOptions.ForceUnmount);
        Assert.Equal(new[] { "Repository" }, RepositoryNames());
        // Once the repository is deleted, its database can no longer be attached.
        Assert.Throws<ObjectNotFoundException>(() => admin.AttachRepository("Old", SqlDbmsType.SqlServer, "db1", "ArchiveDb", "", "", "", "", "", 0, ""));
        // Refused even with ForceUnmount.
        Assert.Throws<ObnevioRepositoryException>(() => admin.DetachRepository("Repository", DetachRepositoryOptions.ForceUnmount));
    }

    [Fact]
    public void DatabaseInfoFollowsTheRepositorysDatabaseAndItsChanges()
    {
        admin.CreateRepository("Archive", SqlDbmsType.SqlServer, "db1", "ArchiveDb", "sa", "pw", "/srv/archive", "", "", 0, "", "DEFAULT", "/srv/vol", true);
        DatabaseInfo info = admin.GetDatabaseInfo("Archive");
        // SqlServer is reported with the driver name MSSQL.
        Assert.Equal(new[] { "MSSQL", "db1", "ArchiveDb", "sa" }, new[] { info.Driver, info.DataSource, info.DatabaseName, info.UserId });
        Assert.False(info.IsTrustedAuthUsed);

        // Integrated Security in the connection string switches the database to trusted
        // authentication.
        admin.ChangeDatabase("Archive", "Server=db2;Database=Archive2;Integrated Security=SSPI", ChangeDatabaseOption.Validate);
        info = admin.GetDatabaseInfo("Archive");
        Assert.Equal(new[] { "db2", "Archive2" }, new[] { info.DataSource, info.DatabaseName });
        Assert.True(info.IsTrustedAuthUsed);
        // Under Validate, a connection string that names no database is refused.
        Assert.Throws<ObnevioRepositoryException>(() => admin.ChangeDatabase("Archive", "Server=db3", ChangeDatabaseOption.Validate));
        Assert.Throws<ObjectNotFoundException>(() => admin.GetDatabaseInfo("Nothing"));
    }

    [Fact]
    public void SessionsAreListedDescribedAndTerminated()
    {
        session = Session.Create(Registration);
        Session basic = LogIn("admin", "secret");

        // Me's repository session, the admin session, then the Server session of admin, which
        // carries no repository name.
        Assert.Equal(new[] { Me, "admin", Me }, admin.EnumSessions().Select(s => s.UserName).ToArray());
        SessionInfo info = admin.GetSessionInfo(session.Id);
        Assert.Equal("Repository", info.RepositoryName);
        Assert.True(info.IntegratedSecurity);
        Assert.False(admin.GetSessionInfo(basic.Id).IntegratedSecurity);
        Assert.Throws<ObjectNotFoundException>(() => admin.GetSessionInfo(999));

        admin.TerminateSession(basic.Id);
        // A terminated session is refused, unlike an expired one, which signs in again.
        Assert.Equal(9067, Assert.Throws<AccessDeniedException>(() => Folder.GetRootFolder(basic)).ErrorCode);
        Assert.DoesNotContain("admin", admin.EnumSessions(SessionInfoFields.Tasks).Select(s => s.UserName));
        // A session cannot be terminated twice.
        Assert.Throws<ObnevioRepositoryException>(() => admin.TerminateSession(basic.Id));

        // A server session ended from elsewhere signs in again and its request goes through.
        int mine = admin.EnumSessions().Single(s => s.RepositoryName == "").SessionId;
        using (Server other = new Server("127.0.0.1", server.Port))
        {
            other.TerminateSession(mine);
        }
        // Ending the Server session leaves the repository session in place.
        Assert.Contains(session.Id, admin.EnumSessions().Select(s => s.SessionId));
    }

    [Fact]
    public void ServerAdministratorsAreAddedAndRemoved()
    {
        // Reads the administrators through ServerAdminDatabase rather than through Server.
        Func<string[]> administrators = () => new ServerAdminDatabase(admin).GetServerAdminCollection().Select(a => a.Value).ToArray();
        Assert.Equal(new[] { Me }, administrators());
        admin.AddAdministrator(new NTAccount("OFFICE\\clerk"));
        Assert.Equal(new[] { Me, "OFFICE\\clerk" }, administrators());
        admin.RemoveAdministrator(new NTAccount("OFFICE\\clerk"));
        Assert.Equal(new[] { Me }, administrators());
        // An account the server does not know cannot be added; one that is no administrator cannot
        // be removed.
        Assert.Throws<ObjectNotFoundException>(() => admin.AddAdministrator(new NTAccount("OFFICE\\nobody")));
        Assert.Throws<ObjectNotFoundException>(() => admin.RemoveAdministrator(new NTAccount("OFFICE\\clerk")));
    }

    [Fact]
    public void TimeStampAuthorityProfilesAreKeptAndVerifyTimeStamps()
    {
        ServerTimeStampAuthority clock = new ServerTimeStampAuthority(admin) { Name = "Clock", TSAPath = "http://tsa.example.org", Timeout = 30, IsEnabled = true };
        clock.Save();
        // Profile names must be unique; the duplicate is refused at Save.
        Assert.Throws<DuplicateObjectException>(() => new ServerTimeStampAuthority(admin) { Name = "Clock" }.Save());
        clock.Timeout = 60;
        clock.Save();

        ServerTimeStampAuthority read = admin.GetAllTimeStampAuthorities().Cast<ServerTimeStampAuthority>().Single();
        Assert.Equal(new object[] { "Clock", "http://tsa.example.org", 60, true }, new object[] { read.Name, read.TSAPath, read.Timeout, read.IsEnabled });
        byte[] value = { 1, 2 };
        // The token stamps exactly these value bytes.
        BriefcaseSignature stamp = new BriefcaseSignature { Value = value, DigitalTimestamp = TimeStampToken(value) };
        Assert.True(read.VerifyTimestamp(stamp, DateTime.UtcNow));
        // The same token over different bytes fails verification.
        Assert.Throws<ObnevioRepositoryException>(() => read.VerifyTimestamp(new BriefcaseSignature { Value = new byte[] { 9 }, DigitalTimestamp = stamp.DigitalTimestamp }, DateTime.UtcNow));
        read.IsEnabled = false;
        read.Save();
        // clock and read are the same profile, so Refresh picks up the change saved through read.
        clock.Refresh(false);
        Assert.False(clock.IsEnabled);
        // A disabled profile refuses verification.
        Assert.Throws<ObnevioRepositoryException>(() => clock.VerifyTimestamp(stamp, DateTime.UtcNow));

        read.Delete();
        read.Save();
        Assert.Empty(admin.GetAllTimeStampAuthorities());
        // Delete and Save removed the profile, so refreshing the other copy finds nothing.
        Assert.Throws<ObjectNotFoundException>(() => clock.Refresh(false));
    }

    [Fact]
    public void ServerEmailNotificationsAndTheServerWideProfileAreKept()
    {
        TcpListener smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        // Starts waiting for the message before SendTestMessage, so the connection is accepted;
        // Result blocks until one message is read.
        Task<string> received = Task.Run(() => ReceiveOneMessage(smtp));
        EmailServerProfileInfo profile = admin.GetEmailServerProfile();
        profile.ServerName = "127.0.0.1";
        profile.Port = ((IPEndPoint)smtp.LocalEndpoint).Port;
        profile.Save();

        EmailServerProfileInfo read = admin.GetEmailServerProfile();
        read.Refresh(false);
        Assert.Equal(profile.Port, read.Port);
        read.SendTestMessage("ops@example.org");
        Assert.Contains("RCPT TO:<ops@example.org>", received.Result);
        smtp.Stop();

        ServerEmailNotificationInfo warning = EmailNotification.GetInfo(ServerEmailNotificationType.LicenseWarning, admin);
        warning.IsEnabled = true;
        warning.AddAddress("ops@example.org");
        warning.Save();
        ServerEmailNotificationInfo again = EmailNotification.GetInfo(ServerEmailNotificationType.LicenseWarning, admin);
        Assert.True(again.IsEnabled);
        Assert.Equal(new[] { "ops@example.org" }, again.RecipientAddresses);
        // All three server notification types are listed, enabled or not.
        Assert.Equal(new[] { 100, 101, 102 }, EmailNotification.EnumServerEmailNotifications(admin).Select(n => n.NotificationType).ToArray());
    }

    /// <summary>
    /// A Windows account the server was not started with is refused, to the repository and to a
    /// Server session; one that is no server administrator is denied the administration.
    /// </summary>
    [Fact]
    public void OtherWindowsAccountsAreRefusedAndNonAdministratorsDenied()
    {
        // This server knows only OFFICE\boss, so Me is a stranger to it.
        RepositoryServer other = new RepositoryServer(0, new[] { "admin:secret" }, "Repository", TimeSpan.FromMinutes(15));
        other.AddWindowsUser("OFFICE\\boss");
        other.Start();
        try
        {
            Assert.Throws<AccessDeniedException>(() => Session.Create(new RepositoryRegistration("127.0.0.1", "Repository", other.Port, 443)));
            using (Server stranger = new Server("127.0.0.1", other.Port))
            {
                Assert.Throws<AccessDeniedException>(() => stranger.EnumSessions());
            }
        }
        finally
        {
            // Stops the second server even when an assertion fails.
            other.Stop();
        }

        admin.AddAdministrator(new NTAccount("OFFICE\\clerk"));
        // Me loses administrator rights while the admin session stays open; its calls are then
        // refused.
        admin.RemoveAdministrator(new NTAccount(Me));
        Assert.False(admin.CheckHasAdministratorAccess());
        Assert.Throws<AccessDeniedException>(() => admin.CreateRepository("Archive", SqlDbmsType.SqlServer, "db1", "ArchiveDb", "", "", "", "", "", 0, "", "", "", true));
        Assert.Throws<AccessDeniedException>(() => admin.EnumSessions());
        Assert.Throws<AccessDeniedException>(() => admin.GetAllTimeStampAuthorities());
    }
}
