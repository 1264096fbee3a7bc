using System;
using System.Data;
using System.Linq;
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
    private readonly int folderId;

    /// <summary>
    /// \Letters holds a (1 page, Amount 5), b (3 pages, Amount 20) and c (2 pages, no Amount),
    /// and the folder \Letters\Old.
    /// </summary>
    public QueryTests()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        session = LogIn("admin", "secret");
        Field.Create(new FieldInfo(FieldType.Number) { Name = "Amount" }, false, session);
        folderId = Folder.Create(Folder.GetRootFolder(session), "Letters", EntryNameOption.None, session);
        Folder.Create("\\Letters\\Old", null, EntryNameOption.None, session);
        foreach (var doc in new[] { new { Name = "a", Pages = 1, Amount = (decimal?)5 }, new { Name = "b", Pages = 3, Amount = (decimal?)20 }, new { Name = "c", Pages = 2, Amount = (decimal?)null } })
        {
            DocumentInfo info = Document.GetDocumentInfo(Document.Create("\\Letters\\" + doc.Name, null, EntryNameOption.None, session), session);
            for (int i = 0; i < doc.Pages; i++)
            {
                info.AppendPage().WriteTextPagePart("page " + (i + 1));
            }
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
        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
            LfCommand count = connection.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM LF.entry WHERE type = 'D'";
            Assert.Equal(3, count.ExecuteScalar());

            LfCommand command = connection.CreateCommand();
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
                Assert.True((DateTime.UtcNow - reader.GetDateTime(2)).TotalMinutes < 5);
                Assert.True(reader.GetBoolean(3));
                Assert.Equal(folderId, reader["parent_id"]);
                Assert.True(reader.Read());
                Assert.Equal("c", reader.GetString(0));
                Assert.False(reader.Read());
            }
            command.Close();
        }
    }

    [Fact]
    public void QueriesARegisteredExternalTable()
    {
        LfExternalTable.Register("Docs", null, "LF", "entry", session);
        LfExternalTableInfo info = LfExternalTable.GetInfo("Docs", session);
        Assert.Contains("entry_name", info.GetColumns());

        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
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
        Assert.Throws<ObjectNotFoundException>(() => LfExternalTable.GetInfo("Docs", session));
    }

    [Fact]
    public void RefusesAFaultyQueryWithTheServersErrorCode()
    {
        using (LfConnection connection = new LfConnection(session))
        {
            connection.Open();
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
            var documents = context.Entries
                .Where(e => e.ParentId == folderId && e.EntryType == "D" && e.HasPages)
                .OrderByDescending(e => e.PageCount).ThenBy(e => e.Name)
                .Select(e => new { e.Name, e.PageCount })
                .ToList();
            Assert.Equal(new[] { "b", "c", "a" }, documents.Select(d => d.Name));
            Assert.Equal(new[] { 3, 2, 1 }, documents.Select(d => d.PageCount));
            Assert.Contains(":p0", context.LastCommandText);

            Assert.Equal(4, context.Entries.Count(e => e.ParentId == folderId));
            Assert.Equal(6, context.Entries.Where(e => e.EntryType == "D").Sum(e => e.PageCount));
            Assert.Equal(3, context.Entries.Max(e => e.PageCount));
            Assert.Equal(new[] { "D:3", "F:3" }, context.Entries.GroupBy(e => e.EntryType).Select(g => g.Key + ":" + g.Count()).ToList().OrderBy(t => t));
            Assert.Equal(new[] { "a", "b" }, context.Entries.Where(e => context.FieldValues.Any(v => v.EntryId == e.Id)).OrderBy(e => e.Name).Select(e => e.Name));

            var amounts = (from e in context.Entries
                           join v in context.FieldValues on e.Id equals v.EntryId
                           where v.FieldName == "Amount" && v.Number > 10
                           select new { e.Name, v.Number }).ToList();
            Assert.Equal("b", amounts.Single().Name);
            Assert.Equal(20.0, amounts.Single().Number);
        }
    }
}
