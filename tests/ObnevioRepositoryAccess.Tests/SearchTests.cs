/*
 * Runs searches in the server's own query language over three documents that the constructor puts
 * in \Letters. The tests check refinements, the hits in one document, listings sorted by hit
 * count, statistics, execution plans, long operations and saved search plans. The constructor logs
 * in as admin, creates the Vendor field and the documents, and keeps the ids of inv-1 and Vendor
 * for the hit assertions. Every asserted count follows from that fixed content, so changing the
 * pages, the word rectangles or the electronic document text changes the expected numbers. Log and
 * Lines turn log files and plan texts into arrays of non-empty lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Data;
using Xunit;

/// <summary>
/// Searches beyond running one: refinements, the hits in a document, hit counts, statistics and
/// execution plans; the session's long operations; search plans. The stand-in server searches in
/// its own small language (see its README section).
/// </summary>
public class SearchTests : RepositoryServerTest
{
    /// <summary>
    /// Id of inv-1, the one document whose hits, field hit and word locations the tests examine.
    /// </summary>
    private readonly int invoiceId;
    private readonly int vendorId;

    /// <summary>
    /// \Letters holds inv-1 (pages "ACME invoice for ACME tools", "nothing here", "paid to acme",
    /// with word locations on page 1; electronic document "ACME copy"; Vendor ACME), inv-2 (page
    /// "invoice from Other"; Vendor Other) and memo (page "memo about acme").
    /// </summary>
    public SearchTests()
    {
        // admin makes all the content; clerk logs in later only to show that another user is
        // refused hit details.
        Start(TimeSpan.FromMinutes(15), "admin:secret", "clerk:s3cret");
        session = LogIn("admin", "secret");
        vendorId = Field.Create(new FieldInfo(FieldType.String) { Name = "Vendor" }, false, session).Id;
        Folder.Create("\\Letters", null, EntryNameOption.None, session);
        invoiceId = AddDocument("inv-1", "ACME", "ACME invoice for ACME tools", "nothing here", "paid to acme");
        DocumentInfo invoice = Document.GetDocumentInfo(invoiceId, session);
        // The part is sized 5 * 8, one entry of 8 for each of page 1's five words; word n sits at
        // x = 100 * n, so the second ACME, word 3, lies at x 300.
        using (WordLocationsWriter locations = invoice.GetPageInfo(1).WriteLocationsPagePart(5 * 8))
        {
            for (int word = 0; word < 5; word++)
            {
                locations.Write(new LfRectangle(100 * word, 50, 80, 12));
            }
        }
        // ACME copy is 9 characters long, the ElectronicFileSize the statistics test expects.
        WriteEdoc(invoice, "ACME copy");
        AddDocument("inv-2", "Other", "invoice from Other");
        AddDocument("memo", null, "memo about acme");
    }

    /// <summary>
    /// Each page string becomes one appended page with that text; a null vendor, as for memo,
    /// leaves no Vendor value and skips the Save.
    /// </summary>
    private int AddDocument(string name, string vendor, params string[] pages)
    {
        int id = Document.Create("\\Letters\\" + name, null, EntryNameOption.None, session);
        DocumentInfo doc = Document.GetDocumentInfo(id, session);
        foreach (string page in pages)
        {
            doc.AppendPage().WriteTextPagePart(page);
        }
        if (vendor != null)
        {
            FieldValueCollection values = new FieldValueCollection();
            values.Add("Vendor", vendor);
            doc.SetFieldValues(values);
            doc.Save();
        }
        return id;
    }

    [Fact]
    public void RefinesASearchOverTheHitsOfTheSearchItWasMadeFrom()
    {
        // letters matches all three documents; each refinement is a new Search over the hits of
        // the one it came from, and it reports InProgress until it is run.
        Search letters = new Search(session, "in:\\Letters & type:document");
        letters.Run();
        Search invoices = letters.RefineSearch();
        Assert.Equal(SearchStatus.InProgress, invoices.UpdateStatus());
        invoices.Command = "name:inv-*";
        invoices.Run();
        Search acme = invoices.RefineSearch();
        acme.Command = "text:acme";
        acme.Run();

        // The results narrow from 3 to 2 to 1: the name filter drops memo, although memo's text
        // holds acme, and the text filter then drops inv-2.
        Assert.Equal(3, letters.GetHitCount());
        Assert.Equal(2, invoices.GetHitCount());
        SearchListingSettings settings = new SearchListingSettings();
        settings.AddColumn(SystemColumn.Name);
        SearchResultListing results = acme.GetResultListing(settings);
        Assert.Equal(1, results.RowCount);
        // Listing rows are numbered from 1.
        Assert.Equal("inv-1", results.GetDatum(1, SystemColumn.Name));

        letters.Close();
        // Once the parent search is closed, refining it throws ObjectNotFoundException.
        Assert.Throws<ObjectNotFoundException>(() => letters.RefineSearch());
    }

    [Fact]
    public void ReadsTheFieldHitsContextHitsHitPagesAndHitWordsOfADocument()
    {
        // inv-1 matches both the text clause and the field clause, through its Vendor value ACME.
        Search search = new Search(session, "text:acme & field:Vendor=AC*");
        search.Run();

        Assert.Equal(new[] { vendorId }, search.GetAllFieldHits(invoiceId));
        // Two hits on page 1, one on page 3, one in the electronic document, one field value.
        ContextHitListing hits = search.GetContextHitListing(invoiceId);
        Assert.Equal(5, hits.RowCount);
        ContextHit first = hits.GetRow(1);
        Assert.Equal(1, first.PageNumber);
        // The first row holds page 1's text; its highlight is the 4 letters of ACME at offset 0,
        // and the second row's starts at 17, the second ACME after "ACME invoice for ".
        Assert.Equal("ACME invoice for ACME tools", first.Context);
        Assert.Equal(4, first.Highlight1Length);
        // The first row also counts the document's other hits: one in the electronic document and
        // one field hit.
        Assert.Equal(1, first.EdocHitCount);
        Assert.Equal(1, first.FieldHitCount);
        Assert.Equal(17, hits.GetRow(2).Highlight1Offset);
        Assert.Equal("Vendor", hits.GetRow(5).FieldName);
        // Only pages 1 and 3 have hits, so the next hit page after 1 is 3, the previous one before
        // 3 is 1, and 0 means there is none.
        Assert.Equal(3, search.GetNextContextHitPage(invoiceId, 1));
        Assert.Equal(1, search.GetPreviousContextHitPage(invoiceId, 3));
        Assert.Equal(0, search.GetNextContextHitPage(invoiceId, 3));

        // Each highlight gives its hit's text offset and the rectangle written for that word; page
        // 2 has no hit, so its sequence is empty.
        SearchHitHighlight[] words = search.GetHitHighlights(invoiceId, 1).ToArray();
        Assert.Equal(new[] { 0, 17 }, words.Select(w => w.TextOffset));
        Assert.Equal(new LfRectangle(300, 50, 80, 12), words[1].ImageLocation);
        Assert.Empty(search.GetHitHighlights(invoiceId, 2));
    }

    [Fact]
    public void ListsHitsByHitCountAndReadsStatisticsAndExecutionPlans()
    {
        Search search = new Search(session, "in:\\Letters & text:acme");
        search.Run();

        SearchListingSettings settings = new SearchListingSettings();
        // With no field clause, inv-1 has 4 hits (two on page 1, one on page 3, one in the
        // electronic document) and sorts first; memo's single hit ranks 25 against inv-1's 100.
        settings.AddColumns(new[] { SystemColumn.Name, SystemColumn.HitCount, SystemColumn.RelevanceRanking });
        settings.SetSortColumn(SystemColumn.HitCount, SortDirection.Descending);
        SearchResultListing results = search.GetResultListing(settings, 5);
        Assert.Equal("inv-1", results.GetDatum(1, SystemColumn.Name));
        Assert.Equal(4, results.GetDatum(1, SystemColumn.HitCount));
        Assert.Equal(new object[] { 100, 25 }, new[] { 1, 2 }.Select(row => results.GetDatum(row, SystemColumn.RelevanceRanking)));

        SearchStatistics statistics = search.GetSummaryStats();
        Assert.Equal(2, statistics.DocumentCount);
        Assert.Equal(4, statistics.PageCount);
        // Asserted as twice the character count of the four hit pages' texts joined, the pages
        // that PageCount also counts.
        Assert.Equal(2 * "ACME invoice for ACME toolsnothing herepaid to acmememo about acme".Length, statistics.TextFileSize);
        Assert.Equal(9, statistics.ElectronicFileSize);
        Assert.Equal(0, statistics.FolderCount);
        // Each filter line gives its clause and the number of entries left after it.
        Assert.Equal(new[] { "scan 4 entries", "filter in:\\Letters -> 3", "filter text:acme -> 2" }, Lines(search.GetExecutionPlan()));
        Assert.False(search.HasMoreFullTextSearchResults());

        // A limit of 1 holds the hits to 1 of the 2 matches; HasMoreFullTextSearchResults then
        // turns true, and only the executed plan ends with the limit step.
        Search limited = new Search(session, "text:acme") { FullTextSearchResultLimit = 1 };
        Assert.Equal(new[] { "scan 4 entries", "filter text:acme -> 2" }, Lines(limited.GetEstimatedExecutionPlan()));
        limited.Run();
        Assert.Equal(1, limited.GetHitCount());
        Assert.True(limited.HasMoreFullTextSearchResults());
        Assert.Equal("full-text result limit 1 -> 1", Lines(limited.GetExecutionPlan()).Last());
    }

    [Fact]
    public void ListsCancelsClosesAndReadsTheLogsOfTheSessionsOperations()
    {
        Search search = new Search(session, "name:inv-*");
        search.Run();
        Guid searchId = search.Id;
        Guid refinementId = search.RefineSearch().Id;
        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
            // The Begin and End pair runs the query as a long operation of type LfQuery, listed
            // with the two searches while the reader is open.
            LfCommand command = new LfCommand("SELECT entry_name FROM LF.entry WHERE type = 'D'", connection);
            // Completion is polled through the operation's status.
            using (LfDataReader reader = command.EndExecuteReader(command.BeginExecuteReader()))
            {
                List<LongOperation> operations = Repository.EnumLongOperations(session).ToList();
                // The list holds the search, its refinement, which was never run and so stands at
                // 0 percent, and then the query.
                Assert.Equal(new[] { OperationType.Search, OperationType.Search, OperationType.LfQuery }, operations.Select(o => o.Type).ToArray());
                Assert.Equal(new[] { 100, 0, 100 }, operations.Select(o => o.PercentComplete));
                LongOperation query = operations[2];
                query.Refresh();
                // Refresh loads the query's details: three steps, a UTC start time within five
                // minutes of now, and a log that mentions the 3 rows of type D.
                Assert.Equal(3, query.TotalSteps);
                Assert.True((DateTime.UtcNow - query.OperationBegan).TotalMinutes < 5);
                Assert.Contains("3 rows", Log(query));
            }
        }

        // Cancelling the finished search records error code 9052 and adds canceled to its log,
        // which already holds the command, the plan steps, each hit path and the hit count.
        search.Cancel();
        LongOperation canceled = LongOperation.Get(searchId, session);
        Assert.Equal(9052, canceled.ErrorCode);
        Assert.Equal(new[] { "search name:inv-*", "scan 4 entries", "filter name:inv-* -> 2", "\\Letters\\inv-1", "\\Letters\\inv-2", "2 hits", "canceled" }, Lines(Log(canceled)));
        // Closing the operation removes it, so the refinement is the only one left and Get for the
        // closed id throws ObjectNotFoundException.
        canceled.Close();
        LongOperation refinement = Repository.EnumLongOperations(session).Single();
        Assert.Equal(refinementId, refinement.Id);
        refinement.Cancel();
        Assert.True(refinement.IsCanceled);
        Assert.Throws<ObjectNotFoundException>(() => LongOperation.Get(searchId, session));
    }

    [Fact]
    public void KeepsSearchPlansByNameAndId()
    {
        // The info returned for a plan with a query already holds its ExecutionPlan; Empty shows
        // that a plan may have no query.
        SearchPlanInfo created = SearchPlan.Create(new SearchPlanInfo { Name = "Invoices", SearchQuery = "name:inv-*" }, session);
        SearchPlan.Create(new SearchPlanInfo { Name = "Empty" }, session);

        Assert.Equal(new[] { "scan 4 entries", "filter name:inv-* -> 2" }, Lines(created.ExecutionPlan));
        // Plan names match without regard to case, both in this lookup and in the duplicate check
        // below.
        SearchPlanInfo read = SearchPlan.GetInfo("invoices", session);
        Assert.Equal(created.Id, read.Id);
        read.SearchQuery = "name:memo";
        read.IsDisabled = true;
        read.Save();
        SearchPlanInfo changed = SearchPlan.GetInfo(created.Id, session);
        Assert.Equal("name:memo", changed.SearchQuery);
        Assert.True(changed.IsDisabled);
        // EnumAll lists the plans in the order they were created.
        Assert.Equal(new[] { "Invoices", "Empty" }, SearchPlan.EnumAll(session).Select(p => p.Name));

        Assert.Throws<DuplicateObjectException>(() => SearchPlan.Create(new SearchPlanInfo { Name = "empty" }, session));
        Assert.Throws<ObnevioRepositoryException>(() => SearchPlan.Create(new SearchPlanInfo { Name = "Bad", SearchQuery = "nonsense" }, session));
        // A plan is deleted either by the static Delete with its name or by Delete on its info
        // followed by Save; after both, no plans are left.
        SearchPlan.Delete("Empty", session);
        changed.Delete();
        changed.Save();
        Assert.Empty(SearchPlan.EnumAll(session));
        Assert.Throws<ObjectNotFoundException>(() => SearchPlan.GetInfo(created.Id, session));
    }

    [Fact]
    public void HitRequestsNeedAHitDocumentAndARunningSearch()
    {
        Search search = new Search(session, "name:inv-*");
        search.Run();
        int memoId = Entry.GetEntryInfo("\\Letters\\memo", session).Id;

        // memo is not among the hits of name:inv-*, and inv-1 has no page 4, so both requests
        // throw ObjectNotFoundException; with no field clause the field hit list is empty.
        Assert.Throws<ObjectNotFoundException>(() => search.GetContextHitListing(memoId));
        Assert.Throws<ObjectNotFoundException>(() => search.GetHitHighlights(invoiceId, 4));
        Assert.Empty(search.GetAllFieldHits(invoiceId));
        // A command that does not parse fails already at the estimate, before any run.
        Assert.Throws<ObnevioRepositoryException>(() => new Search(session, "nonsense").GetEstimatedExecutionPlan());
        Search clerks = new Search(LogIn("clerk", "s3cret"), "name:inv-*");
        clerks.Run();
        // clerk's search runs, but the hit details of inv-1 are refused to that session.
        Assert.Throws<AccessDeniedException>(() => clerks.GetContextHitListing(invoiceId));
        Assert.Throws<AccessDeniedException>(() => clerks.GetHitHighlights(invoiceId, 1));
        search.Close();
        // Once the search is closed, its statistics throw InvalidOperationException rather than a
        // repository exception.
        Assert.Throws<InvalidOperationException>(() => search.GetSummaryStats());
    }

    private static string Log(LongOperation operation)
    {
        // The reader disposes the log stream along with itself.
        using (StreamReader log = new StreamReader(operation.GetLogFile()))
        {
            return log.ReadToEnd();
        }
    }

    private static string[] Lines(string text)
    {
        // Splitting on both CR and LF and dropping empty entries handles either line ending, so
        // "a\r\nb" gives two lines with no blank one between.
        return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
