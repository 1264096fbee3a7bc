/*
 * Checks that a NotificationListener opened on the session receives, in order, the activity
 * records of changes inside a subscribed folder tree. It also checks that a subscription the
 * server rejects surfaces as a NotificationException that carries the server's reply text. The
 * constructor logs in with a registration built from a Server address and the repository name.
 * Next waits up to ten seconds for one notification and asserts the record's type, which keeps
 * each test's expected sequence explicit.
 */
using System;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Activity;
using Xunit;

/// <summary>
/// Activity notifications: a NotificationListener's LRNP connection to the stand-in server's
/// notification port, its subscriptions and the activity records of the entries that change.
/// </summary>
public class NotificationTests : RepositoryServerTest
{
    public NotificationTests()
    {
        // Same 15-minute timeout and single admin user as the other test classes; the base class's
        // Dispose logs out and stops the server.
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        // The registration takes the notification port from the server's information report.
        session = Session.Create(new RepositoryRegistration(new Server("127.0.0.1", server.Port), "Repository"), "admin", "secret");
    }

    private static T Next<T>(NotificationListener listener) where T : ActivityRecord
    {
        // WaitForNotification returns null when the 10000 ms wait runs out, and NotNull turns that
        // into a test failure rather than a null dereference on the next line.
        Notification notification = listener.WaitForNotification(10000);
        Assert.NotNull(notification);
        return Assert.IsType<T>(notification.GetActivityRecord());
    }

    [Fact]
    public void ReceivesTheActivityRecordsOfEntriesChangingInASubscribedFolder()
    {
        Field.Create(new FieldInfo(FieldType.String) { Name = "Vendor" }, false, session);
        int folderId = Folder.Create(Folder.GetRootFolder(session), "Inbox", EntryNameOption.None, session);
        using (NotificationListener listener = new NotificationListener(session))
        {
            // FolderTree scope on Inbox's id limits the reports to entries under Inbox; the
            // subscription id returned here tags each notification.
            int subscription = listener.Subscribe(NotificationActivities.All, NotificationSubscriptionScope.FolderTree, folderId, NotificationSubscriptionOptions.None);

            // This document is outside the subscribed tree, so the first notification must be the
            // creation of the Inbox document.
            Document.Create("\\Elsewhere\\not seen", null, EntryNameOption.None, session);
            int docId = Document.Create("\\Inbox\\bill 1", null, EntryNameOption.None, session);
            DocumentInfo doc = Document.GetDocumentInfo(docId, session);
            FieldValueCollection values = new FieldValueCollection();
            values.Add("Vendor", "ACME");
            doc.SetFieldValues(values);
            doc.Save();
            // The move is still reported, with the Inbox source path, although the destination is
            // outside the tree; deleting the Inbox folder is the last activity.
            Entry.Move(docId, "\\Elsewhere\\bill 1", session);
            Entry.Delete(folderId, session);

            Notification first = listener.WaitForNotification(10000);
            Assert.Equal(subscription, first.SubscriptionId);
            CreateEntryActivity created = Assert.IsType<CreateEntryActivity>(first.GetActivityRecord());
            Assert.Equal(docId, created.EntryId);
            Assert.Equal("\\Inbox\\bill 1", created.Path);
            Assert.Equal(EntryType.Document, created.EntryType);
            Assert.Equal(session.UserIdentity, created.UserSid);

            ReleaseEntryActivity released = Next<ReleaseEntryActivity>(listener);
            // Setting and saving field values yields a release record that lists SetFieldValue and
            // not WriteEDoc, because no electronic document was written.
            Assert.True(released.HasActivity(ActivityType.SetFieldValue));
            Assert.False(released.HasActivity(ActivityType.WriteEDoc));

            MoveEntryActivity moved = Next<MoveEntryActivity>(listener);
            Assert.Equal("\\Inbox\\bill 1", moved.SourcePath);
            Assert.Equal("\\Elsewhere\\bill 1", moved.DestinationPath);

            DeleteEntryActivity deleted = Next<DeleteEntryActivity>(listener);
            Assert.Equal(folderId, deleted.EntryId);
            Assert.Equal(EntryType.Folder, deleted.EntryType);
            // A short wait that returns null shows that no further record arrived, such as one for
            // the Elsewhere document.
            Assert.Null(listener.WaitForNotification(300));
        }
    }

    [Fact]
    public void ThrowsTheServersErrorResponseToABadSubscription()
    {
        using (NotificationListener listener = new NotificationListener(session))
        {
            // No entry 9999 exists, so the single-entry subscription is rejected and the exception
            // message begins with the server's 550 reply line.
            NotificationException error = Assert.Throws<NotificationException>(() => listener.Subscribe(NotificationActivities.AllEntry, NotificationSubscriptionScope.SingleEntry, 9999, NotificationSubscriptionOptions.None));
            Assert.StartsWith("550 Entry 9999 not found", error.Message);
        }
    }
}
