/*
 * Checks SQL and LINQ querying over data built by the constructor: an admin session, a Number
 * field called Amount, and the Letters folder holding the Old subfolder and three documents with
 * text pages. Raw SQL runs through a connection opened on the session or from a connection string.
 * Commands take named parameters, and a data reader returns typed values, blob and clob streams
 * and context hits. LINQ queries run through a RepositoryContext over the same session, and its
 * LastCommandText shows the SQL it sent. External tables are registered, queried under the lfe
 * schema, renamed and removed by name or id. Expected counts and orders are worked out from the
 * constructor's data.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Data;
using Obnevio.RepositoryAccess.Linq;
using Xunit;

/// <summary>
/// SQL queries over the repository: the data classes (LfConnection, LfCommand, LfDataReader,
/// LfExternalTable) and RepositoryContext's Linq queries, run by the stand-in server's query engine.
/// </summary>
public class QueryTests : RepositoryServerTest
{
    /// <summary>
    /// Id of \Letters, used to limit queries to its three documents and the Old folder.
    /// </summary>
    private readonly int folderId;

    /// <summary>
    /// \Letters holds a (1 page, Amount 5), b (3 pages, Amount 20) and c (2 pages, no Amount),
    /// and the folder \Letters\Old.
    /// </summary>
    public QueryTests()
    {
        // Start and the admin login come first because every repository call below passes this
        // session.
        Start(TimeSpan.FromMinutes(15), "admin:secret", "clerk:s3cret");
        session = LogIn("admin", "secret");
        // Amount values are set as decimals and read back later as doubles: 5 and 20.
        Field.Create(new FieldInfo(FieldType.Number) { Name = "Amount" }, false, session);
        folderId = Folder.Create(Folder.GetRootFolder(session), "Letters", EntryNameOption.None, session);
        Folder.Create("\\Letters\\Old", null, EntryNameOption.None, session);
        foreach (var doc in new[] { new { Name = "a", Pages = 1, Amount = (decimal?)5 }, new { Name = "b", Pages = 3, Amount = (decimal?)20 }, new { Name = "c", Pages = 2, Amount = (decimal?)null } })
        {
            DocumentInfo info = Document.GetDocumentInfo(Document.Create("\\Letters\\" + doc.Name, null, EntryNameOption.None, session), session);
            // Page texts are page 1, page 2 and so on, so document b's text reads page 1, page 2
            // and page 3 separated by form feeds. Across all three documents there are 1 + 3 + 2 =
            // 6 pages.
            for (int i = 0; i < doc.Pages; i++)
            {
                info.AppendPage().WriteTextPagePart("page " + (i + 1));
            }
            // c gets no Amount, so only a and b have prop_value rows.
            if (doc.Amount.HasValue)
            {
                FieldValueCollection values = new FieldValueCollection();
                values.Add("Amount", doc.Amount.Value);
                info.SetFieldValues(values);
                info.Save();
            }
        }
    }

    [Fact]
    public void RunsQueriesThroughTheDataClassesAndReadsTypedRows()
    {
        // The connection is opened on an existing session. COUNT over type 'D' finds the three
        // documents but not the Old folder.
        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
            LfCommand count = connection.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM LF.entry WHERE type = 'D'";
            Assert.Equal(3, count.ExecuteScalar());

            LfCommand command = connection.CreateCommand();
            // The :folder and :pages parameters are reached by name, without the colon, and filled
            // before Prepare and FinishParameters. The filter keeps b (3 pages) and c (2 pages),
            // and the descending sort puts b first.
            command.CommandText = "SELECT entry_name, page_count, created_date, has_page, parent_id FROM LF.entry WHERE parent_id = :folder AND page_count >= :pages ORDER BY page_count DESC";
            command.Parameters["folder"].Value = folderId;
            command.Parameters["pages"].Value = 2;
            command.Prepare();
            command.FinishParameters();
            using (LfDataReader reader = command.ExecuteReader())
            {
                Assert.Equal(5, reader.FieldCount);
                Assert.Equal(typeof(DateTime), reader.GetFieldType(2));
                Assert.True(reader.Read());
                Assert.Equal("b", reader.GetString(0));
                Assert.Equal(3, reader.GetInt32(1));
                // created_date is compared with UtcNow, so it must be a UTC time within five
                // minutes of the constructor's run.
                Assert.True((DateTime.UtcNow - reader.GetDateTime(2)).TotalMinutes < 5);
                Assert.True(reader.GetBoolean(3));
                // The indexer by column name returns a value equal to folderId.
                Assert.Equal(folderId, reader["parent_id"]);
                Assert.True(reader.Read());
                Assert.Equal("c", reader.GetString(0));
                Assert.False(reader.Read());
            }
            command.Close();
        }
    }

    [Fact]
    public void OpensAndClonesAConnectionMadeFromAConnectionString()
    {
        // The connection string carries host and port, database and credentials instead of a
        // session. It is closed before Clone, and the clone opens its own connection with an equal
        // connection string.
        LfConnection connection = new LfConnection("Data Source=127.0.0.1:" + server.Port + ";Database=Repository;Integrated Security=no;User ID=admin;Password=secret");
        connection.Open();
        LfCommand count = connection.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM LF.entry WHERE type = 'D'";
        Assert.Equal(3, count.ExecuteScalar());
        connection.Close();
        using (LfConnection clone = (LfConnection)connection.Clone())
        {
            Assert.Equal(connection.ConnectionString, clone.ConnectionString);
            clone.Open();
            Assert.Equal(3, new LfCommand(count.CommandText, clone).ExecuteScalar());
        }
    }

    [Fact]
    public void QueriesARegisteredExternalTable()
    {
        // Docs is mapped to LF.entry with a null database. Queries reach it as lfe.Docs once the
        // command's TableType is External.
        LfExternalTable.Register("Docs", null, "LF", "entry", session);
        LfExternalTableInfo info = LfExternalTable.GetInfo("Docs", session);
        Assert.Contains("entry_name", info.GetColumns());

        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
            // Only a (5) and b (20) have prop_value rows, so the join yields two rows, b first
            // when sorted descending. number_value comes back as a double, hence 20.0.
            LfCommand command = new LfCommand("SELECT d.entry_name, v.number_value FROM lfe.Docs d INNER JOIN LF.prop_value v ON v.entry_id = d.entry_id ORDER BY v.number_value DESC", connection);
            command.TableType = TableType.External;
            command.Parse();
            using (LfDataReader reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Equal("b", reader.GetString(0));
                Assert.Equal(20.0, reader.GetValue(1));
                Assert.True(reader.Read());
                Assert.Equal("a", reader.GetString(0));
                Assert.False(reader.Read());
            }
            command.Close();
        }

        LfExternalTable.Unregister("Docs", session);
        // After Unregister, looking the name up throws.
        Assert.Throws<ObjectNotFoundException>(() => LfExternalTable.GetInfo("Docs", session));
    }

    [Fact]
    public void RefusesAFaultyQueryWithTheServersErrorCode()
    {
        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
            // A select with no column list and a reference to an unknown column each throw, with
            // ErrorCode 9084 and 9050 respectively.
            LfCommand syntax = new LfCommand("SELECT FROM LF.entry", connection);
            Assert.Equal(9084, Assert.Throws<ObnevioRepositoryException>(() => syntax.ExecuteReader()).ErrorCode);
            LfCommand column = new LfCommand("SELECT t0.no_such_column FROM LF.entry t0", connection);
            Assert.Equal(9050, Assert.Throws<ObnevioRepositoryException>(() => column.ExecuteReader()).ErrorCode);
        }
    }

    [Fact]
    public void RunsLinqQueriesWithWhereOrderBySelectAndAggregates()
    {
        using (RepositoryContext context = new RepositoryContext(session))
        {
            // The filter keeps the three documents in Letters. Ordering by page count descending,
            // then by name, gives b (3), c (2), a (1).
            var documents = context.Entries
                .Where(e => e.ParentId == folderId && e.EntryType == "D" && e.HasPages)
                .OrderByDescending(e => e.PageCount).ThenBy(e => e.Name)
                .Select(e => new { e.Name, e.PageCount })
                .ToList();
            Assert.Equal(new[] { "b", "c", "a" }, documents.Select(d => d.Name));
            Assert.Equal(new[] { 3, 2, 1 }, documents.Select(d => d.PageCount));
            // folderId is sent as a bound parameter named :p0 rather than written into the SQL
            // text.
            Assert.Contains(":p0", context.LastCommandText);

            // Four entries sit under Letters: a, b, c and Old.
            Assert.Equal(4, context.Entries.Count(e => e.ParentId == folderId));
            // The document page sum is 1 + 3 + 2 = 6, and the maximum page count is b's 3.
            Assert.Equal(6, context.Entries.Where(e => e.EntryType == "D").Sum(e => e.PageCount));
            Assert.Equal(3, context.Entries.Max(e => e.PageCount));
            // Counts are three documents and three folders, including Letters and Old. ToList
            // comes before OrderBy, so the strings are sorted in memory.
            Assert.Equal(new[] { "D:3", "F:3" }, context.Entries.GroupBy(e => e.EntryType).Select(g => g.Key + ":" + g.Count()).ToList().OrderBy(t => t));
            // The Any subquery keeps only entries that have a field value: a and b.
            Assert.Equal(new[] { "a", "b" }, context.Entries.Where(e => context.FieldValues.Any(v => v.EntryId == e.Id)).OrderBy(e => e.Name).Select(e => e.Name));

            // The join with Number > 10 leaves only b, with 20.
            var amounts = (from e in context.Entries
                           join v in context.FieldValues on e.Id equals v.EntryId
                           where v.FieldName == "Amount" && v.Number > 10
                           select new { e.Name, v.Number }).ToList();
            Assert.Equal("b", amounts.Single().Name);
            Assert.Equal(20.0, amounts.Single().Number);
        }
    }

    [Fact]
    public void ReadsTheBlobAndClobCellsAndTheContextHitsOfAQuery()
    {
        // Photo is a Blob field whose value is read through the binary_value column.
        Field.Create(new FieldInfo(FieldType.Blob) { Name = "Photo" }, false, session);
        DocumentInfo b = Document.GetDocumentInfo("\\Letters\\b", session);
        byte[] edoc = Encoding.UTF8.GetBytes("<p>letter b</p>");
        // WriteEdoc takes the MIME type and length up front. Refresh(false) reloads the info after
        // the upload, before Extension and the field values are changed and saved.
        using (Stream stream = b.WriteEdoc("text/html", edoc.Length))
        {
            stream.Write(edoc, 0, edoc.Length);
        }
        b.Refresh(false);
        b.Extension = "HTM";
        FieldValueCollection values = new FieldValueCollection();
        values.Add("Photo", new byte[] { 1, 2, 3 });
        b.SetFieldValues(values);
        b.Save();
        // The WHERE clause keeps only the Photo value row, so the result is b alone, and
        // CONTEXTHITS searches b for page.
        string text = "SELECT e.edoc, e.text, v.binary_value, CONTEXTHITS(e.entry_id, 'page') FROM LF.entry e INNER JOIN LF.prop_value v ON v.entry_id = e.entry_id WHERE v.prop_name = 'Photo'";

        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
            LfCommand command = new LfCommand(text, connection);
            using (LfDataReader reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                BlobInfo info = reader.GetBlobInfo(0);
                // The blob info carries the saved extension and MIME type, while GetBlobType
                // returns the extension in lower case.
                Assert.Equal(new[] { "HTM", "text/html", "htm" }, new[] { info.Extension, info.MimeType, reader.GetBlobType(0) });
                using (StreamReader blob = new StreamReader(reader.GetBlob(0)))
                {
                    Assert.Equal("<p>letter b</p>", blob.ReadToEnd());
                }
                // Pages are joined by form feeds. page 1 is 6 characters plus the form feed, so
                // offset 7 starts page 2.
                Assert.Equal("page 1\fpage 2\fpage 3", reader.GetClob(1).ReadToEnd());
                char[] chars = new char[6];
                Assert.Equal(6, reader.GetChars(1, 7, chars, 0, 6));
                Assert.Equal("page 2", new string(chars));
                byte[] bytes = new byte[3];
                // The binary_value cell gives its three bytes from offset 0 but reports no MIME
                // type.
                Assert.Equal(3, reader.GetBytes(2, 0, bytes, 0, 3));
                Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
                Assert.Null(reader.GetBlobInfo(2).MimeType);
                // The search for page gives one hit per page, and GetRows(1, 3) returns rows 1 to
                // 3. The page 2 hit is highlighted from offset 0 for 4 characters, the length of
                // page.
                ContextHit[] hits = reader.GetContextHits(3, 10).GetRows(1, 3);
                Assert.Equal(new[] { 1, 2, 3 }, hits.Select(h => h.PageNumber));
                Assert.Equal("page 2", hits[1].Context);
                Assert.Equal(new[] { 0, 4 }, new[] { hits[1].Highlight1Offset, hits[1].Highlight1Length });
                Assert.False(reader.Read());
            }
        }
        // Another session's query gives a document's content only with the Read right on it.
        using (LfConnection connection = new LfConnection(LogIn("clerk", "s3cret")))
        {
            connection.Open();
            using (LfDataReader reader = new LfCommand(text, connection).ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Throws<AccessDeniedException>(() => reader.GetBlob(0).ReadByte());
                Assert.Throws<AccessDeniedException>(() => reader.GetClob(1).ReadToEnd());
                Assert.Equal(3, reader.GetBytes(2, 0, new byte[3], 0, 3));
                Assert.Throws<AccessDeniedException>(() => reader.GetContextHits(3, 10));
            }
        }
    }

    [Fact]
    public void GivesNoContextHitsUnlessEveryWordIsFoundAndNoCellsForNullValues()
    {
        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
            // The WHERE clause keeps documents containing page: a, b and c. The selected
            // CONTEXTHITS for PAGE 3 matches regardless of case and is null unless every word
            // occurs, so a gets null and b gets four hits.
            LfCommand command = new LfCommand("SELECT entry_name, CONTEXTHITS(entry_id, 'PAGE 3'), edoc, text FROM LF.entry WHERE CONTEXTHITS(entry_id, 'page') IS NOT NULL ORDER BY entry_name", connection);
            using (LfDataReader reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Equal("a", reader.GetString(0));
                Assert.Null(reader.GetContextHits(1, 10));
                // a has no electronic document, so its edoc cell gives a null stream, while its
                // text is page 1.
                Assert.Null(reader.GetBlob(2));
                Assert.Equal("page 1", reader.GetClob(3).ReadToEnd());
                Assert.True(reader.Read());
                Assert.Equal(4, reader.GetContextHits(1, 10).RowCount);
                // A random Guid names no blob, so reading the stream throws
                // ObjectNotFoundException.
                Assert.Throws<ObjectNotFoundException>(() => reader.GetBlobById(Guid.NewGuid()).ReadByte());
                Assert.True(reader.Read());
                Assert.Equal("c", reader.GetString(0));
                Assert.False(reader.Read());
            }
        }
    }

    [Fact]
    public void ListsExternalTablesAndChangesTheirRegistration()
    {
        // Docs gets a null database and Values gets Mirror. The enumeration reader is disposed
        // after ToArray.
        LfExternalTable.Register("Docs", null, "LF", "entry", session);
        LfExternalTable.Register("Values", "Mirror", "LF", "prop_value", session);
        using (LfExternalTableInfoReader reader = LfExternalTable.EnumAll(session))
        {
            LfExternalTableInfo[] all = reader.ToArray();
            Assert.Equal(new[] { "Docs", "Values" }, all.Select(t => t.ObnevioName));
            Assert.Equal(new[] { "Mirror", "LF", "prop_value" }, new[] { all[1].Database, all[1].Schema, all[1].Table });
        }

        LfExternalTableInfo docs = LfExternalTable.GetInfo("Docs", session);
        // Renaming and repointing through the info object takes effect on Save. A lookup by id
        // then shows the prop_value columns.
        docs.ObnevioName = "Amounts";
        docs.Table = "prop_value";
        docs.Save();
        Assert.Contains("number_value", LfExternalTable.GetInfo(docs.Id, session).GetColumns());
        // UpdateRegistration by name stores the info as given. It names no database, so Database
        // reads null afterwards.
        LfExternalTable.UpdateRegistration("Values", new LfExternalTableInfo { ObnevioName = "Entries", Schema = "LF", Table = "entry" }, session);
        Assert.Null(LfExternalTable.GetInfo("Entries", session).Database);

        // Docs is gone after the rename.
        Assert.Throws<ObjectNotFoundException>(() => LfExternalTable.GetInfo("Docs", session));
        // The name Entries is now taken, so renaming Amounts to it throws. Info with no name and
        // an unknown table throws with ErrorCode 9084.
        Assert.ThrowsAny<ObnevioRepositoryException>(() => LfExternalTable.UpdateRegistration(docs.Id, new LfExternalTableInfo { ObnevioName = "Entries", Schema = "LF", Table = "entry" }, session));
        Assert.Equal(9084, Assert.ThrowsAny<ObnevioRepositoryException>(() => LfExternalTable.UpdateRegistration(docs.Id, new LfExternalTableInfo { Schema = "LF", Table = "nothing" }, session)).ErrorCode);
    }

    [Fact]
    public void FirstOrDefaultOfNoRowsIsNullAndFirstOfNoRowsThrows()
    {
        using (RepositoryContext context = new RepositoryContext(session))
        {
            Assert.Equal("a", context.Entries.Where(e => e.ParentId == folderId).OrderBy(e => e.Name).First().Name);
            // With no matching rows, FirstOrDefault and SingleOrDefault give null, while First and
            // Single throw InvalidOperationException.
            Assert.Null(context.Entries.FirstOrDefault(e => e.Name == "none"));
            Assert.Null(context.Entries.SingleOrDefault(e => e.Name == "none"));
            Assert.Throws<InvalidOperationException>(() => context.Entries.First(e => e.Name == "none"));
            Assert.Throws<InvalidOperationException>(() => context.Entries.Single(e => e.Name == "none"));
        }
    }

    [Fact]
    public void ReadsFieldValuesThroughLinq()
    {
        using (RepositoryContext context = new RepositoryContext(session))
        {
            // ToList runs the query before the in-memory sort. Number holds the values as doubles,
            // and Blob stays null for Number values.
            var amounts = context.FieldValues.Where(v => v.FieldName == "Amount").ToList().OrderBy(v => v.Number).ToList();
            Assert.Equal(new double?[] { 5, 20 }, amounts.Select(v => v.Number));
            Assert.All(amounts, v => Assert.Null(v.Blob));
        }
    }

    [Fact]
    public void ReadsPagesVolumesTagsVersionsAndBinaryFieldValuesThroughLinq()
    {
        Field.Create(new FieldInfo(FieldType.Blob) { Name = "Photo" }, false, session);
        DocumentInfo b = Document.GetDocumentInfo("\\Letters\\b", session);
        FieldValueCollection values = new FieldValueCollection();
        values.Add("Photo", new byte[] { 7, 8, 9 });
        b.SetFieldValues(values);
        b.Save();
        // A new Draft tag is assigned to b with a description. Check-out and check-in after
        // PutUnderVersionControl give b a version history, and the first version is labelled sent.
        b.AssignTag(Tag.Create(new TagInfo { Name = "Draft" }, false, session), "to check");
        b.PutUnderVersionControl();
        b.CheckOut();
        b.CheckIn();
        DocumentVersion first = b.GetVersionHistory()[0];
        first.AddLabel("sent", LabelConflictStrategy.Add);
        first.Save();

        using (RepositoryContext context = new RepositoryContext(session))
        {
            // Six pages in all: 1 + 3 + 2.
            Assert.Equal(6, context.Pages.Count());
            Assert.Equal(new[] { 1, 2, 3 }, context.Pages.Where(p => p.EntryId == b.Id && p.HasText).OrderBy(p => p.PageNumber).Select(p => p.PageNumber));
            Assert.Contains("DEFAULT", context.Volumes.Select(v => v.Name));
            var tagged = (from t in context.Tags
                          join et in context.EntryTags on t.Id equals et.TagId
                          join e in context.Entries on et.EntryId equals e.Id
                          select new { Tag = t.Name, Entry = e.Name, et.Description }).Single();
            Assert.Equal(new[] { "Draft", "b", "to check" }, new[] { tagged.Tag, tagged.Entry, tagged.Description });
            // The second from clause with a where joins each version to its labels, leaving
            // exactly the one labelled row.
            var labelled = (from v in context.DocumentVersions
                            from l in context.VersionLabels
                            where l.EntryId == v.EntryId && l.Version == v.Version
                            select new { v.EntryId, v.Version, v.Creator, l.Label }).Single();
            Assert.Equal(new { EntryId = b.Id, Version = 1, Creator = "admin", Label = "sent" }, labelled);
            Assert.Equal(new byte[] { 7, 8, 9 }, context.FieldValues.Single(v => v.FieldName == "Photo").Blob);
            // ToList comes first because SequenceEqual runs in memory. The Photo bytes appear on
            // versions 1 and 2.
            Assert.Equal(new[] { 1, 2 }, context.VersionFieldValues.Where(v => v.FieldName == "Photo").ToList().Where(v => v.Blob.SequenceEqual(new byte[] { 7, 8, 9 })).Select(v => v.Version).OrderBy(n => n));
        }
    }

    [Fact]
    public void ListsEntryColumnsAndEarlierVersionsFromTheEntries()
    {
        int aId = Document.GetDocumentInfo("\\Letters\\a", session).Id;
        // The shortcut is created by path and target id, and LinkTo on it gives a's id.
        Shortcut.Create("\\Letters\\to a", aId, EntryNameOption.None, session);
        DocumentInfo b = Document.GetDocumentInfo("\\Letters\\b", session);
        b.PutUnderVersionControl();
        b.CheckOut();
        b.CheckIn();
        DocumentVersion first = b.GetVersionHistory()[0];
        first.Comment = "first";
        first.Save();
        // b is checked out again, so its current row shows admin as the user who checked it out.
        b.CheckOut();
        Document.Create("\\Letters\\new", null, EntryNameOption.None, session);

        using (RepositoryContext context = new RepositoryContext(session))
        {
            Assert.Equal(aId, context.Entries.Single(e => e.Name == "to a").LinkTo);
            // Documents whose content was written are indexed at once; one never indexed needs it.
            Assert.Equal(new[] { "new" }, context.Entries.Where(e => e.NeedsIndexing).Select(e => e.Name));
            var versions = context.Entries.Where(e => e.Name == "b").OrderByDescending(e => e.Version)
                .Select(e => new { e.Version, e.VersionComment, e.CheckedOutBy, e.CheckedOutById, e.VolumeId, e.LinkTo }).ToList();
            // b's current row is version 0, and earlier rows get negative numbers, listed newest
            // first: 0, -1, -2. Only the current row shows a checked-out user, and every row
            // reports the DEFAULT volume and a LinkTo of -1.
            Assert.Equal(new[] { 0, -1, -2 }, versions.Select(v => v.Version));
            Assert.Equal(new[] { "", "first", "" }, versions.Select(v => v.VersionComment));
            Assert.Equal(new[] { "admin", null, null }, versions.Select(v => v.CheckedOutBy));
            Assert.Equal(Account.GetInfo("admin", session).Id, versions[0].CheckedOutById);
            Assert.All(versions, v => Assert.Equal(Volume.GetInfo("DEFAULT", session).Id, v.VolumeId));
            Assert.All(versions, v => Assert.Equal(-1, v.LinkTo));
        }
    }

    [Fact]
    public void ReadsTheRowsBeyondTheFirstBatchOfAResult()
    {
        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
            // Convert.ToInt32 turns the boxed COUNT into an int. The triple cross join then yields
            // entries × entries × entries rows.
            int entries = Convert.ToInt32(new LfCommand("SELECT COUNT(*) FROM LF.entry", connection).ExecuteScalar());
            // A reader fetches 99 rows at a time; this result has far more.
            LfCommand command = new LfCommand("SELECT e1.entry_id FROM LF.entry e1 CROSS JOIN LF.entry e2 CROSS JOIN LF.entry e3", connection);
            // Each Read adds one row, so matching the cube shows the reader keeps fetching past
            // its first batch.
            int rows = 0;
            using (LfDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows++;
                }
            }
            Assert.True(entries * entries * entries > 99);
            Assert.Equal(entries * entries * entries, rows);
        }
    }

    [Fact]
    public void ReadsTheTailOfBlobAndClobCellsInChunks()
    {
        DocumentInfo b = Document.GetDocumentInfo("\\Letters\\b", session);
        byte[] edoc = Encoding.UTF8.GetBytes("letter b");
        using (Stream stream = b.WriteEdoc("text/plain", edoc.Length))
        {
            stream.Write(edoc, 0, edoc.Length);
        }

        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
            using (LfDataReader reader = new LfCommand("SELECT edoc, text FROM LF.entry WHERE entry_name = 'b'", connection).ExecuteReader())
            {
                Assert.True(reader.Read());
                // The last chunk of five bytes holds the three bytes left.
                byte[] bytes = new byte[5];
                // letter b is 8 bytes, so from offset 5 only r b remains and a 5-byte request
                // returns 3.
                Assert.Equal(3, reader.GetBytes(0, 5, bytes, 0, 5));
                Assert.Equal("r b", Encoding.UTF8.GetString(bytes, 0, 3));
                char[] chars = new char[10];
                // b's text is 20 characters, so from offset 14 six remain: page 3.
                Assert.Equal(6, reader.GetChars(1, 14, chars, 0, 10));
                Assert.Equal("page 3", new string(chars, 0, 6));
            }
        }
    }

    [Fact]
    public void BindsAVariableRightAfterADivisionSign()
    {
        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
            // The :n right after the division sign is still read as a parameter. With n = 2 the
            // filter is page_count = 3, which matches only b.
            LfCommand command = new LfCommand("SELECT entry_name FROM LF.entry WHERE page_count = 6/:n", connection);
            command.Parameters["n"].Value = 2;
            command.Prepare();
            command.FinishParameters();
            using (LfDataReader reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Equal("b", reader.GetString(0));
                Assert.False(reader.Read());
            }
        }
    }

    [Fact]
    public void EndExecuteReaderThrowsTheErrorOfAFailedAsynchronousQuery()
    {
        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
            LfCommand command = new LfCommand("SELECT FROM LF.entry", connection);
            // BeginExecuteReader returns an IAsyncResult whose handle is signalled once the query
            // ends. The server's error surfaces from EndExecuteReader with 9084, the same code the
            // synchronous call gives.
            IAsyncResult result = command.BeginExecuteReader();
            Assert.True(result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.Equal(9084, Assert.Throws<ObnevioRepositoryException>(() => command.EndExecuteReader(result)).ErrorCode);
        }
    }

    [Fact]
    public void DeletesARenamedExternalTableUnderItsSavedName()
    {
        LfExternalTable.Register("Docs", null, "LF", "entry", session);
        LfExternalTableInfo docs = LfExternalTable.GetInfo("Docs", session);
        // The rename is never saved. Delete then Save removes the registration under its saved
        // name Docs, leaving no external tables.
        docs.ObnevioName = "Renamed";
        docs.Delete();
        docs.Save();
        Assert.Throws<ObjectNotFoundException>(() => LfExternalTable.GetInfo("Docs", session));
        using (LfExternalTableInfoReader reader = LfExternalTable.EnumAll(session))
        {
            Assert.Empty(reader.ToArray());
        }
    }
}
