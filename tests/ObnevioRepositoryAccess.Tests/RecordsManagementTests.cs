/*
 * Exercises the records-management calls of the repository client against a server that the
 * constructor starts for each test, sharing one admin login through the inherited session field.
 * Each test first creates the catalogue objects it needs (locations, events, calendar cycles,
 * cutoff criteria, disposition schedules), because record series and record folders refer to them
 * by the ids the server returns. It then files a series, record folders and records, and drives
 * them through property saves, cutoff, transfer and final disposition. Other tests save local-kind
 * times to check that they read back as the same instant, and check the server's date arithmetic
 * for reviews, transfers and disposition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Records;
using Xunit;

/// <summary>
/// Records management run from Session against the stand-in repository server: locations, event
/// types, calendar cycles, cutoff criteria and disposition schedules, record series and their
/// record folders and records, cutoff and final disposition, and the dates they fall due.
/// </summary>
public class RecordsManagementTests : RepositoryServerTest
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own server and its own
    /// login. Start runs first because LogIn talks to the server it starts.
    /// </summary>
    public RecordsManagementTests()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        session = LogIn("admin", "secret");
    }

    [Fact]
    public void LocationsAreCreatedReadChangedAndDeletedAndRenamedOnAClash()
    {
        LocationInfo vault = Location.Create(new LocationInfo { Name = "Vault", Address = "Cellar" }, false, session);
        // Passing true lets the server choose another name when "Vault" is taken, so this call
        // succeeds and returns a location under a different name. The false call on the next line
        // is refused with error 9198 instead.
        LocationInfo second = Location.Create(new LocationInfo { Name = "Vault" }, true, session);
        ObnevioRepositoryException clash = Assert.ThrowsAny<ObnevioRepositoryException>(() => Location.Create(new LocationInfo { Name = "Vault" }, false, session));

        Assert.Equal(9198, clash.ErrorCode);
        Assert.NotEqual("Vault", second.Name);
        // EnumAll returns the two locations in creation order, which also shows that the refused
        // third call added nothing.
        Assert.Equal(new[] { vault.Id, second.Id }, Location.EnumAll(session).Select(l => l.Id).ToArray());
        LocationInfo read = Location.GetInfo("Vault", session);
        // The whole object read back by name is sent to Update, so the address set at creation
        // travels along with the changed phone and survives the update, as the next two assertions
        // check.
        read.Phone1 = "555-0100";
        Location.Update(vault.Id, read, session);
        Assert.Equal("555-0100", Location.GetInfo(vault.Id, session).Phone1);
        Assert.Equal("Cellar", Location.GetInfo(vault.Id, session).Address);
        Location.Delete(vault.Id, session);
        // After Delete, a read by the old id raises ObjectNotFoundException rather than returning
        // an empty object.
        Assert.Throws<ObjectNotFoundException>(() => Location.GetInfo(vault.Id, session));
    }

    [Fact]
    public void EventTypesCalendarCyclesCutoffCriteriaAndSchedulesAreKept()
    {
        EventInfo closing = Event.Create(new EventInfo { Name = "Contract end", Description = "The contract ran out" }, false, session);
        // Event names must be unique, so a second "Contract end" is refused with error 9204, even
        // though it has no description.
        Assert.Equal(9204, Assert.ThrowsAny<ObnevioRepositoryException>(() => Event.Create(new EventInfo { Name = "Contract end" }, false, session)).ErrorCode);
        CalendarCycleInfo cycle = new CalendarCycleInfo { Code = "FY", CalendarCycleType = CalendarCycleType.Annual, Description = "Fiscal year" };
        cycle.Add(MonthOfYear.July, "Year start");
        // Create returns the stored cycle, and its server id is what the criterion below refers
        // to. That is why the local variable is replaced with the returned object.
        cycle = CalendarCycle.Create(cycle, session);
        // A TimeAndEvent criterion uses both the calendar cycle and the event list, so it gets the
        // cycle id here and the event through AddEvent.
        CutoffCriterionInfo criterion = new CutoffCriterionInfo { Name = "At year end", RetentionType = RetentionType.TimeAndEvent, CalendarCycleId = cycle.Id };
        criterion.AddEvent(closing.Id);
        criterion = CutoffCriterion.Create(criterion, false, session);
        LocationInfo archive = Location.Create(new LocationInfo { Name = "Archive" }, false, session);
        DispositionScheduleInfo schedule = new DispositionScheduleInfo { Name = "Seven years", Code = "7Y", RetentionMonths = 84 };
        // The transfer to the archive falls due twelve months after cutoff, and all records are
        // kept. The final disposition set next destroys them at the end of the 84-month retention.
        schedule.AddTransfer(archive.Id, 12, RetentionInstructions.RetainAll, "To the archive");
        schedule.SetFinalDisposition(DispositionType.Destroy, RetentionInstructions.Delete);
        schedule = DispositionSchedule.Create(schedule, false, session);

        Assert.Equal("The contract ran out", Event.GetInfo(closing.Id, session).Description);
        CalendarCycleInfo readCycle = CalendarCycle.GetInfo("FY", session);
        // Single checks that the cycle holds exactly the one July entry added before it was saved.
        Assert.Equal(MonthOfYear.July, readCycle.Single().Month);
        Assert.Equal(new[] { closing.Id }, CutoffCriterion.GetInfo(criterion.Id, session).EventIds);
        CutoffCriterionInfo anyEvent = new CutoffCriterionInfo { Name = "On any event", RetentionType = RetentionType.Event, IsEligibleByAnyEvent = true };
        anyEvent.AddEvent(closing.Id);
        anyEvent = CutoffCriterion.Create(anyEvent, false, session);
        Assert.True(CutoffCriterion.GetInfo(anyEvent.Id, session).IsEligibleByAnyEvent);
        // Single works here because this test created only one disposition schedule.
        DispositionScheduleInfo readSchedule = DispositionSchedule.EnumAll(session).Single();
        Assert.Equal(84, readSchedule.RetentionMonths);
        // Transfers are numbered from 1 in the order they were added, and the server gives the
        // saved transfer its own positive id.
        Assert.True(readSchedule.GetTransfer(1).Id > 0);
        Assert.Equal(archive.Id, readSchedule.GetTransfer(1).LocationId);
        // An unknown cycle code raises ObjectNotFoundException instead of returning null.
        Assert.Throws<ObjectNotFoundException>(() => CalendarCycle.GetInfo("ZZ", session));
    }

    [Fact]
    public void RecordSeriesPropertiesCascadeToItsRecordFolders()
    {
        DispositionScheduleInfo schedule = DispositionSchedule.Create(new DispositionScheduleInfo { Name = "Short", Code = "S", RetentionMonths = 1 }, false, session);
        // A record series is created under the root with its own code. Plain folders created
        // inside it become record folders, as the assertions below show.
        int seriesId = Folder.CreateRecordSeries(Folder.GetRootFolder(session), "Contracts", "CON", EntryNameOption.None, session);
        RecordSeriesInfo series = Folder.GetRecordSeriesInfo(seriesId, session);
        int folderId = Folder.Create(series, "Acme", EntryNameOption.None, session);

        RecordSeriesProperties properties = series.GetSeriesProperties();
        properties.DispositionScheduleId = schedule.Id;
        properties.DispositionAuthority = "Records act";
        // SaveCascading stores the series properties and also pushes them down to the record
        // folder created above, which later reports the same schedule and authority.
        properties.SaveCascading();
        // No schedule with id 999 was ever created, so the plain Save is refused by the server.
        properties.DispositionScheduleId = 999;
        Assert.ThrowsAny<ObnevioRepositoryException>(() => properties.Save());

        Assert.Equal(EntryType.RecordSeries, series.EntryType);
        Assert.Equal("CON", series.Code);
        FolderInfo folder = Folder.GetFolderInfo(folderId, session);
        Assert.True(folder.IsRecordFolder);
        RecordFolderProperties folderProperties = folder.GetRFProperties();
        Assert.Equal(schedule.Id, folderProperties.DispositionScheduleId);
        Assert.Equal("Records act", folderProperties.DispositionAuthority);
        Assert.Equal(DispositionState.Open, folderProperties.DispositionState);
        Assert.False(Folder.GetRootFolder(session).IsRecordFolder);

        RecordSeriesProperties kept = series.GetSeriesProperties();
        kept.DispositionAuthority = "Revised act";
        // Refresh(true) reloads without dropping the pending authority edit, so the Save that
        // follows still stores "Revised act".
        kept.Refresh(true);
        kept.Save();
        Assert.Equal("Revised act", series.GetSeriesProperties().DispositionAuthority);
    }

    [Fact]
    public void AnEventMakesARecordFolderEligibleForCutoffAndThenForDisposition()
    {
        EventInfo closing = Event.Create(new EventInfo { Name = "Closed" }, false, session);
        CutoffCriterionInfo criterion = new CutoffCriterionInfo { Name = "On closing", RetentionType = RetentionType.Event };
        criterion.AddEvent(closing.Id);
        criterion = CutoffCriterion.Create(criterion, false, session);
        LocationInfo archive = Location.Create(new LocationInfo { Name = "Archive" }, false, session);
        // A zero-month retention and a zero-month transfer make both the transfer and the final
        // disposition due as soon as the folder is cut off.
        DispositionScheduleInfo schedule = new DispositionScheduleInfo { Name = "Now", Code = "N", RetentionMonths = 0 };
        schedule.AddTransfer(archive.Id, 0, RetentionInstructions.RetainAll, "");
        schedule.SetFinalDisposition(DispositionType.Destroy, RetentionInstructions.Delete);
        schedule = DispositionSchedule.Create(schedule, false, session);
        int seriesId = Folder.CreateRecordSeries(Folder.GetRootFolder(session), "Cases", "CAS", EntryNameOption.None, session);
        int folderId = Folder.Create(Folder.GetRecordSeriesInfo(seriesId, session), "Case 1", EntryNameOption.None, session);
        // Creating a document by a path inside the record folder makes it a record, which is why
        // it later has record properties.
        int recordId = Document.Create("\\Cases\\Case 1\\letter", null, EntryNameOption.None, session);
        FolderInfo folder = Folder.GetFolderInfo(folderId, session);
        RecordFolderProperties properties = folder.GetRFProperties();
        properties.CutoffCriterionId = criterion.Id;
        properties.DispositionScheduleId = schedule.Id;
        properties.Save();

        // No date has been set yet for the criterion's only event, so the folder is not eligible
        // and Cutoff is refused with error 9115.
        Assert.False(folder.GetRFProperties().IsEligibleForCutoff);
        Assert.Equal(9115, Assert.ThrowsAny<ObnevioRepositoryException>(() => folder.Cutoff()).ErrorCode);
        DateTime closedOn = new DateTime(2020, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        // Setting the date of the criterion's one event satisfies it, which makes the folder
        // eligible for cutoff once the change is saved.
        properties.SetEventDate(closing.Id, closedOn);
        properties.Save();
        // A fresh properties object is read so that the assertions see the server's state after
        // the save, not the local copy.
        properties = folder.GetRFProperties();
        Assert.True(properties.IsEligibleForCutoff);
        Assert.True(properties.IsEventSet(closing.Id));
        // Final disposition before cutoff is refused with error 9117.
        Assert.Equal(9117, Assert.ThrowsAny<ObnevioRepositoryException>(() => folder.ConfirmFinalDisposition()).ErrorCode);

        // Cutoff also reaches the folder's records, as the record's IsCutoff check below confirms.
        folder.Cutoff();
        properties = folder.GetRFProperties();
        Assert.True(properties.IsCutoff);
        Assert.True(properties.IsEligibleForFinalDisposition);
        Assert.Equal(new[] { recordId }, properties.GetRecordsEligibleForDisposition());
        Assert.True(properties.AreRecordsEligibleForTransfer());
        Assert.True(Document.GetDocumentInfo(recordId, session).GetRecordProperties().IsCutoff);
        // Confirming the folder's single transfer moves its LocationId to the archive named in the
        // schedule.
        folder.ConfirmTransferForRecords(properties.TransferDates.Single().TransferId);
        Assert.Equal(archive.Id, folder.GetRFProperties().LocationId);
        folder.ConfirmFinalDisposition();
        Assert.Equal(DispositionState.Final, folder.GetRFProperties().DispositionState);
        // Once final disposition is confirmed, the cutoff can no longer be undone, and the attempt
        // is refused with error 9115.
        Assert.Equal(9115, Assert.ThrowsAny<ObnevioRepositoryException>(() => folder.UnCutoff()).ErrorCode);
    }

    [Fact]
    public void ARecordsLocalDatesAreSavedAsTheSameInstant()
    {
        int seriesId = Folder.CreateRecordSeries(Folder.GetRootFolder(session), "Cases", "CAS", EntryNameOption.None, session);
        Folder.Create(Folder.GetRecordSeriesInfo(seriesId, session), "Case 1", EntryNameOption.None, session);
        int recordId = Document.Create("\\Cases\\Case 1\\letter", null, EntryNameOption.None, session);
        RecordProperties record = Document.GetDocumentInfo(recordId, session).GetRecordProperties();
        // A local time reads back as the same instant (LocalZone.runsettings runs the tests away from UTC).
        DateTime reviewedOn = new DateTime(2021, 5, 3, 9, 30, 0, DateTimeKind.Local);
        record.LastReviewDate = reviewedOn;
        record.TriggerDate = reviewedOn;
        record.Save();

        // Both sides are converted to UTC, so the check does not depend on the Kind the reader
        // returns; only the instant has to match.
        RecordProperties read = Document.GetDocumentInfo(recordId, session).GetRecordProperties();
        Assert.Equal(reviewedOn.ToUniversalTime(), read.LastReviewDate.ToUniversalTime());
        Assert.Equal(reviewedOn.ToUniversalTime(), read.TriggerDate.ToUniversalTime());
    }

    [Fact]
    public void ARecordFoldersLocalDatesAreSavedAsTheSameInstant()
    {
        EventInfo closing = Event.Create(new EventInfo { Name = "Closed" }, false, session);
        int seriesId = Folder.CreateRecordSeries(Folder.GetRootFolder(session), "Cases", "CAS", EntryNameOption.None, session);
        FolderInfo folder = Folder.GetFolderInfo(Folder.Create(Folder.GetRecordSeriesInfo(seriesId, session), "Case 1", EntryNameOption.None, session), session);
        RecordFolderProperties properties = folder.GetRFProperties();
        // A local time reads back as the same instant (LocalZone.runsettings runs the tests away from UTC).
        DateTime filedOn = new DateTime(2021, 5, 3, 9, 30, 0, DateTimeKind.Local);
        properties.FilingDate = filedOn;
        properties.TriggerDate = filedOn.AddDays(1);
        // The event date is set through the record-folder properties and saved together with the
        // filing and trigger dates in one Save.
        properties.SetEventDate(closing.Id, filedOn.AddDays(2));
        properties.Save();

        RecordFolderProperties read = folder.GetRFProperties();
        DateTime closedOn;
        // GetEventDate returns true for an event that has a date and hands the date back through
        // the out parameter.
        Assert.True(read.GetEventDate(closing.Id, out closedOn));
        Assert.Equal(filedOn.ToUniversalTime(), read.FilingDate.ToUniversalTime());
        Assert.Equal(filedOn.AddDays(1).ToUniversalTime(), read.TriggerDate.ToUniversalTime());
        Assert.Equal(filedOn.AddDays(2).ToUniversalTime(), closedOn.ToUniversalTime());
    }

    [Fact]
    public void ReviewTransferAndDispositionDatesAreCalculated()
    {
        // With January and April as the cycle months, a cutoff in mid-January falls between them.
        CalendarCycleInfo quarterly = new CalendarCycleInfo { Code = "Q", CalendarCycleType = CalendarCycleType.Annual };
        quarterly.Add(MonthOfYear.January, "");
        quarterly.Add(MonthOfYear.April, "");
        quarterly = CalendarCycle.Create(quarterly, session);
        LocationInfo archive = Location.Create(new LocationInfo { Name = "Archive" }, false, session);
        DispositionScheduleInfo schedule = new DispositionScheduleInfo { Name = "Two years", Code = "2Y", RetentionMonths = 24 };
        // The transfer falls due six months after cutoff, inside the 24-month retention.
        schedule.AddTransfer(archive.Id, 6, RetentionInstructions.RetainAll, "");
        schedule = DispositionSchedule.Create(schedule, false, session);
        int seriesId = Folder.CreateRecordSeries(Folder.GetRootFolder(session), "Minutes", "MIN", EntryNameOption.None, session);
        int folderId = Folder.Create(Folder.GetRecordSeriesInfo(seriesId, session), "2021", EntryNameOption.None, session);
        FolderInfo folder = Folder.GetFolderInfo(folderId, session);
        RecordFolderProperties properties = folder.GetRFProperties();
        properties.ReviewCycleId = quarterly.Id;
        properties.DispositionScheduleId = schedule.Id;
        properties.Save();
        DateTime cutoff = new DateTime(2021, 1, 10, 0, 0, 0, DateTimeKind.Utc);

        // Next review is the first cycle month after the cutoff. A mid-January cutoff is past
        // January, so the review lands on the first of April of the same year.
        Assert.Equal(new DateTime(2021, 4, 1), folder.CalculateNextReviewDate(cutoff).ToUniversalTime().Date);
        // Disposition eligibility is cutoff plus 24 months and keeps the day: a cutoff on the
        // tenth becomes the tenth, two years later.
        Assert.Equal(new DateTime(2023, 1, 10), folder.CalculateDispositionEligibilityDate(cutoff).ToUniversalTime().Date);
        // The single transfer adds its six months to the cutoff, so a January cutoff gives a July
        // transfer date on the same day.
        Assert.Equal(new DateTime(2021, 7, 10), folder.CalculateTransferDates(cutoff).Single().Date.ToUniversalTime().Date);
        // This folder was never cut off in this test, and the projected location comes back as 0.
        Assert.Equal(0, folder.CalculateProjectedLocation(DateTime.UtcNow));
        DateTime localCutoff = new DateTime(2021, 1, 10, 9, 30, 0, DateTimeKind.Local);
        // With a local-time cutoff, the eligibility date is exactly 24 months later as an instant,
        // including the time of day.
        Assert.Equal(localCutoff.ToUniversalTime().AddMonths(24), folder.CalculateDispositionEligibilityDate(localCutoff).ToUniversalTime());
    }

    [Fact]
    public void CutoffAndTransferEligibilityAreCalculatedFromTheEventsAndTheCutoff()
    {
        EventInfo closing = Event.Create(new EventInfo { Name = "Closed" }, false, session);
        CutoffCriterionInfo criterion = new CutoffCriterionInfo { Name = "On closing", RetentionType = RetentionType.Event };
        criterion.AddEvent(closing.Id);
        criterion = CutoffCriterion.Create(criterion, false, session);
        DispositionScheduleInfo schedule = new DispositionScheduleInfo { Name = "Year", Code = "Y", RetentionMonths = 12 };
        schedule.AddTransfer(Location.Create(new LocationInfo { Name = "Archive" }, false, session).Id, 6, RetentionInstructions.RetainAll, "");
        schedule = DispositionSchedule.Create(schedule, false, session);
        int transferId = schedule.GetTransfer(1).Id;
        int seriesId = Folder.CreateRecordSeries(Folder.GetRootFolder(session), "Cases", "CAS", EntryNameOption.None, session);
        FolderInfo folder = Folder.GetFolderInfo(Folder.Create(Folder.GetRecordSeriesInfo(seriesId, session), "Case 1", EntryNameOption.None, session), session);
        RecordFolderProperties properties = folder.GetRFProperties();
        properties.CutoffCriterionId = criterion.Id;
        properties.DispositionScheduleId = schedule.Id;
        properties.Save();
        DateTime closedOn = new DateTime(2020, 3, 1, 0, 0, 0, DateTimeKind.Utc);

        // The criterion has a single event, so the folder becomes eligible for cutoff on that
        // event's date.
        Assert.Equal(closedOn, folder.CalculateCutoffEligibility(new[] { new KeyValuePair<int, DateTime>(closing.Id, closedOn) }).ToUniversalTime());
        DateTime closedLocally = new DateTime(2020, 3, 1, 9, 30, 0, DateTimeKind.Local);
        Assert.Equal(closedLocally.ToUniversalTime(), folder.CalculateCutoffEligibility(new[] { new KeyValuePair<int, DateTime>(closing.Id, closedLocally) }).ToUniversalTime());
        // An event id that is not in the criterion is refused with error 9115 rather than ignored.
        Assert.Equal(9115, Assert.ThrowsAny<ObnevioRepositoryException>(() => folder.CalculateCutoffEligibility(new[] { new KeyValuePair<int, DateTime>(closing.Id + 1, closedOn) })).ErrorCode);
        // Transfer eligibility cannot be computed before the folder is cut off, so the request is
        // refused with the same error, 9115.
        Assert.Equal(9115, Assert.ThrowsAny<ObnevioRepositoryException>(() => folder.CalculateTransferEligibility(transferId)).ErrorCode);
        properties.SetEventDate(closing.Id, closedOn);
        properties.Save();
        folder.Cutoff();
        // After cutoff, the transfer is eligible six months after the stored cutoff date, compared
        // by calendar date only.
        Assert.Equal(folder.GetRFProperties().CutoffDate.ToUniversalTime().AddMonths(6).Date, folder.CalculateTransferEligibility(transferId));
        // A transfer id that the schedule does not hold raises ObjectNotFoundException.
        Assert.Throws<ObjectNotFoundException>(() => folder.CalculateTransferEligibility(transferId + 1));
    }
}
