/*
 * Checks discussions and e-mail settings through the repository API: each test creates objects as
 * admin, reads them back and asserts on what the server returns. Ids from the Create calls chain
 * the steps, so a folder gives a discussion, its id a topic, and the topic id a comment. A clerk
 * session is logged in only where a test needs a user with fewer rights. A local TCP listener
 * receives the e-mail profile's test message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Discussions;
using Obnevio.RepositoryAccess.Email;
using Xunit;

/// <summary>
/// Discussions (topics, comments, templates, watches, access control) and the e-mail settings
/// (server profiles and their test message, notifications), run from Session against the stand-in
/// server.
/// </summary>
public class DiscussionEmailTests : RepositoryServerTest
{
    /// <summary>
    /// Accounts are given as name:password pairs, and the admin session kept here creates
    /// everything the tests use.
    /// </summary>
    public DiscussionEmailTests()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret", "clerk:s3cret");
        session = LogIn("admin", "secret");
    }

    [Fact]
    public void DiscussionsTopicsAndCommentsAreKeptPerFolder()
    {
        FolderInfo folder = Folder.GetFolderInfo(Folder.Create(Folder.GetRootFolder(session), "Projects", EntryNameOption.None, session), session);
        DiscussionInfo discussion = Discussion.Create(new DiscussionInfo(folder) { Title = "Budget", Description = "Next year" }, session);
        // The second argument becomes the topic's opening comment, which is listed among the
        // comments but is not counted in ReplyCount.
        TopicInfo topic = Topic.Create(new TopicInfo(discussion.Id, "Who pays?", null, session) { Title = "Costs" }, session);
        CommentInfo reply = Comment.Create(new CommentInfo(topic.Id, 0, session) { Body = "The client." }, session);

        // Enumerating from the root folder's id is expected to list the discussion, even though it
        // was created on the Projects subfolder.
        Assert.Equal(new[] { "Budget" }, Discussion.Enum(Folder.GetRootFolder(session).Id, session).Select(d => d.Title).ToArray());
        Assert.Equal("Next year", Discussion.GetInfo(discussion.Id, session).Description);
        Assert.Equal(1, Discussion.GetInfo(discussion.Id, session).TopicCount);
        TopicInfo read = Topic.GetInfo(topic.Id, session);
        Assert.Equal(1, read.ReplyCount);
        Assert.Equal("admin", read.LastCommenterName);
        // Descending order puts the reply first, and a count of -1 from position 1 returns both
        // comments. The next assertion's count of 1 returns only the opening one.
        Assert.Equal(new[] { "The client.", "Who pays?" }, Comment.Enum(topic.Id, SortDirection.Descending, 1, -1, session).Select(c => c.Body).ToArray());
        Assert.Equal(new[] { "Who pays?" }, read.GetComments(SortDirection.Ascending, 1, 1).Select(c => c.Body).ToArray());

        // The same comment is loaded once per session. The clerk's save is refused, and admin's
        // later save still goes through with its own body.
        CommentInfo edit = Comment.GetInfo(reply.Id, session);
        edit.Body = "Us.";
        CommentInfo byClerk = Comment.GetInfo(reply.Id, LogIn("clerk", "s3cret"));
        byClerk.Body = "No.";
        Assert.Throws<AccessDeniedException>(() => byClerk.Save());
        edit.Save();
        Assert.Equal("Us.", Comment.GetInfo(reply.Id, session).Body);
        // Once the topic is saved as locked, the server refuses any new comment on it.
        read.IsLocked = true;
        read.Save();
        Assert.Throws<LockedObjectException>(() => Comment.Create(new CommentInfo(topic.Id, 0, session) { Body = "Late" }, session));
        // Deleting the discussion takes its topics with it.
        Discussion.Delete(discussion.Id, session);
        Assert.Throws<ObjectNotFoundException>(() => Topic.GetInfo(topic.Id, session));
    }

    [Fact]
    public void FoldersKeepCommentAndAlertTemplatesAndDiscussionsTheirWatches()
    {
        FolderInfo folder = Folder.GetRootFolder(session);
        CommentTemplateInfo template = CommentTemplate.Create(new CommentTemplateInfo(folder) { Name = "Thanks", Body = "Thank you." }, session);
        AlertTemplateInfo alert = AlertTemplate.Create(new AlertTemplateInfo(folder) { Name = "New", Subject = "A new comment", Body = "See it." }, session);
        DiscussionInfo discussion = Discussion.Create(new DiscussionInfo(folder) { Title = "Plans" }, session);
        // GetMyWatches later returns exactly this watch, which ties admin's identity to the new
        // alert template and an address.
        Discussion.AddNewWatch(discussion.Id, new DiscussionWatch { UserSid = session.UserIdentity, AlertTemplateId = alert.Id, EmailAddress = "admin@example.org", Scope = DiscussionWatchScope.Comments }, session);

        Assert.Equal("Thank you.", CommentTemplate.GetInfo(folder.Id, template.Id, session).Body);
        Assert.Equal(new[] { "Thanks" }, CommentTemplate.Enum(folder.Id, session).Select(t => t.Name).ToArray());
        Assert.Equal("A new comment", AlertTemplate.Enum(folder.Id, session).Single().Subject);
        DiscussionWatch watch = Discussion.GetInfo(discussion.Id, session).GetMyWatches().Single();
        Assert.Equal("admin@example.org", watch.EmailAddress);
        Assert.Equal(alert.Id, watch.AlertTemplateId);
        Discussion.RemoveWatch(discussion.Id, session.UserIdentity, session);
        Assert.Empty(Discussion.GetInfo(discussion.Id, session).GetAllWatches());
        // Removing a watch that is already gone throws rather than doing nothing.
        Assert.Throws<ObjectNotFoundException>(() => Discussion.RemoveWatch(discussion.Id, session.UserIdentity, session));
        CommentTemplate.Delete(folder.Id, template.Id, session);
        Assert.Throws<ObjectNotFoundException>(() => CommentTemplate.GetInfo(folder.Id, template.Id, session));
    }

    [Fact]
    public void DiscussionsAndTopicsStartWithTheDefaultAccessControlAndKeepTheirOwn()
    {
        // The defaults change before the discussion and topic exist, so both start with these
        // clerk rules.
        AccountReference clerkRef = new AccountReference("clerk", session);
        DiscussionSecurity defaults = Discussion.GetDefaultAccessControl(session);
        defaults.AddAccessRule(new DiscussionAccessRule(clerkRef, DiscussionRights.Read | DiscussionRights.AddTopic, AccessControlType.Allow));
        Discussion.SetDefaultAccessControl(defaults, session);
        TopicSecurity topicDefaults = Topic.GetDefaultAccessControl(session);
        topicDefaults.AddAccessRule(new TopicAccessRule(clerkRef, TopicRights.Read | TopicRights.AddComment, AccessControlType.Allow));
        Topic.SetDefaultAccessControl(topicDefaults, session);
        DiscussionInfo discussion = Discussion.Create(new DiscussionInfo(Folder.GetRootFolder(session)) { Title = "Plans" }, session);
        TopicInfo topic = Topic.Create(new TopicInfo(discussion.Id, "First", null, session) { Title = "Start" }, session);
        Session clerk = LogIn("clerk", "s3cret");

        Assert.Equal(DiscussionRights.Read | DiscussionRights.AddTopic, Discussion.GetEffectiveRights(discussion.Id, clerk));
        Assert.Equal(TopicRights.Read | TopicRights.AddComment, Topic.GetAclDisplayRights(topic.Id, clerkRef, session));
        // Admin's default effective rights are full, yet its display rights on the discussion
        // below are zero, so the two are different measures.
        Assert.Equal(DiscussionRights.FullControl, Discussion.GetDefaultEffectiveRights(session));
        Assert.Throws<AccessDeniedException>(() => Discussion.GetAccessControl(discussion.Id, clerk));
        // Editing the discussion's own ACL, including making the clerk its owner, leaves the
        // default ACL unchanged.
        DiscussionSecurity own = Discussion.GetAccessControl(discussion.Id, session);
        own.AddAccessRule(new DiscussionAccessRule(clerkRef, DiscussionRights.Moderate, AccessControlType.Allow));
        own.SetOwner(clerkRef.ToSecurityIdentifier());
        Discussion.SetAccessControl(discussion.Id, own, session);
        Assert.Equal(DiscussionRights.Read | DiscussionRights.AddTopic | DiscussionRights.Moderate, Discussion.GetEffectiveRights(discussion.Id, clerkRef, session));
        Assert.Equal(clerkRef.ToSecurityIdentifier(), Discussion.GetAccessControl(discussion.Id, session).GetOwner(typeof(SecurityIdentifier)));
        Assert.Equal(DiscussionRights.Read | DiscussionRights.AddTopic, Discussion.GetDefaultAclDisplayRights(clerkRef, session));
        Assert.Equal((DiscussionRights)0, Discussion.GetAclDisplayRights(discussion.Id, new AccountReference("admin", session), session));
        // A bare SID can take a rule. The same security object is saved again, so it still carries
        // the clerk's Moderate rule and ownership.
        SecurityIdentifier windows = new SecurityIdentifier("S-1-5-21-100-200-300-1001");
        own.AddAccessRule(new DiscussionAccessRule(windows, DiscussionRights.Read, AccessControlType.Allow));
        Discussion.SetAccessControl(discussion.Id, own, session);
        Assert.Equal(DiscussionRights.Read, Discussion.GetEffectiveRights(discussion.Id, windows, session));
        // The discussion rule does not reach the topic, whose own ACL gives this SID nothing.
        Assert.Equal((TopicRights)0, Topic.GetEffectiveRights(topic.Id, windows, session));
        Assert.Throws<ObjectNotFoundException>(() => Topic.GetEffectiveRights(topic.Id + 100, session));
    }

    [Fact]
    public void EmailServerProfilesAreKeptAndSendTheirTestMessage()
    {
        // Port 0 lets the system pick a free loopback port, which is read back for the profile.
        // The receiving task starts first so that something is listening when the message is sent.
        TcpListener smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        Task<string> received = Task.Run(() => ReceiveOneMessage(smtp));
        EmailServerProfileInfo profile = EmailServerProfile.Create(new EmailServerProfileInfo(session) { Name = "Mail", ServerName = "127.0.0.1", Port = ((IPEndPoint)smtp.LocalEndpoint).Port }, false, session);
        // With true, a clashing name is accepted and renamed, whereas false throws
        // DuplicateObjectException. Port 1 gives this profile a server it cannot reach.
        EmailServerProfileInfo second = EmailServerProfile.Create(new EmailServerProfileInfo(session) { Name = "Mail", ServerName = "127.0.0.1", Port = 1 }, true, session);

        Assert.Throws<DuplicateObjectException>(() => EmailServerProfile.Create(new EmailServerProfileInfo(session) { Name = "Mail" }, false, session));
        Assert.NotEqual("Mail", second.Name);
        Assert.Equal(2, EmailServerProfile.EnumAll(session).Count());
        profile.SendTestMessage("clerk@example.org");
        // Result blocks until the background task has the message.
        Assert.Contains("RCPT TO:<clerk@example.org>", received.Result);
        Assert.Equal(9004, Assert.ThrowsAny<ObnevioRepositoryException>(() => EmailServerProfile.GetInfo(second.Id, session).TestServerConnection()).ErrorCode);
        EmailServerProfile.Delete(second.Id, session);
        Assert.Equal(new[] { "Mail" }, EmailServerProfile.EnumAll(session).Select(p => p.Name).ToArray());
        smtp.Stop();
    }

    [Fact]
    public void AnEmailServerProfileDeletedAndSavedIsCreatedAgainByTheNextSave()
    {
        EmailServerProfileInfo profile = EmailServerProfile.Create(new EmailServerProfileInfo(session) { Name = "Mail", ServerName = "mail.example.org", Port = 25 }, false, session);
        // After Delete, the first Save leaves no profile on the server. The second Save stores it
        // again with its old fields.
        profile.Delete();
        profile.Save();
        Assert.Empty(EmailServerProfile.EnumAll(session));
        profile.Save();
        Assert.Equal(new[] { "mail.example.org" }, EmailServerProfile.EnumAll(session).Select(p => p.ServerName).ToArray());
    }

    [Fact]
    public void RepositoryNotificationsAreSetAndReadBack()
    {
        EmailServerProfileInfo profile = EmailServerProfile.Create(new EmailServerProfileInfo(session) { Name = "Mail", ServerName = "mail.example.org", Port = 25 }, false, session);
        // Each notification type has one settings object; it is changed in memory and written back
        // by Save.
        RepositoryEmailNotificationInfo full = EmailNotification.GetInfo(RepositoryEmailNotificationType.VolumeFull, session);
        full.IsEnabled = true;
        full.ServerProfileId = profile.Id;
        full.AddAddress("ops@example.org");
        full.AddOption("threshold", "90");
        full.Save();

        RepositoryEmailNotificationInfo read = EmailNotification.GetInfo(RepositoryEmailNotificationType.VolumeFull, session);
        Assert.True(read.IsEnabled);
        Assert.Equal(profile.Id, read.ServerProfileId);
        Assert.Equal(new[] { "ops@example.org" }, read.RecipientAddresses);
        Assert.True(read.ContainsOption("threshold"));
        // All eight types are enumerated, not just the enabled one.
        Assert.Equal(8, EmailNotification.EnumRepositoryEmailNotifications(session).Count());
        // Save fails when the notification points at a profile id that does not exist.
        read.ServerProfileId = 999;
        Assert.Throws<ObjectNotFoundException>(() => read.Save());
    }
}
