/*
 * Exercises field merging, the field definitions kept by document versions, and form logic rules,
 * all through Session calls against a repository server that the constructor starts with one admin
 * user and logs into. Each test builds its own fields, templates and documents with NewTemplate
 * and NewDocument. It then checks what the static Field, Template, Entry, DocumentVersion and
 * FormLogicRule calls report back. Every call in a test shares the one session, which the base
 * class's Dispose logs out before the server stops. Rows drains the first column of a data reader
 * so that lookup results can be compared as arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Data;
using Xunit;

/// <summary>
/// Merging fields, the field definitions of document versions and form logic rules, run from
/// Session against the stand-in repository server.
/// </summary>
public class FieldTemplateTests : RepositoryServerTest
{
    public FieldTemplateTests()
    {
        // The server gets a 15-minute session timeout and one user written as user:password; it
        // must be started before LogIn, because the registration reads the server's port.
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        session = LogIn("admin", "secret");
    }

    private int NewDocument(string name, params object[] fieldsAndValues)
    {
        // Creates the document at the root path "\" + name, then reads back its DocumentInfo by
        // the returned id so field values can be set on it.
        DocumentInfo doc = Document.GetDocumentInfo(Document.Create("\\" + name, null, EntryNameOption.None, session), session);
        FieldValueCollection values = new FieldValueCollection();
        // fieldsAndValues alternates field name and value, so the loop steps by two; ("Vendor",
        // "ACME") adds the single value Vendor = ACME, and an odd count makes fieldsAndValues[i +
        // 1] throw IndexOutOfRangeException.
        for (int i = 0; i < fieldsAndValues.Length; i += 2)
        {
            values.Add((string)fieldsAndValues[i], fieldsAndValues[i + 1]);
        }
        doc.SetFieldValues(values);
        // The values set on the DocumentInfo are saved before the id is returned, so later reads
        // through Entry.GetFieldValues see them.
        doc.Save();
        return doc.Id;
    }

    private TemplateInfo NewTemplate(string name, params string[] fields)
    {
        TemplateInfo template = new TemplateInfo(session) { Name = name };
        foreach (string field in fields)
        {
            template.AddField(field);
        }
        // The TemplateInfo returned is the one Template.Create gives back, whose Id the form logic
        // tests pass as TemplateId.
        return Template.Create(template, false, session);
    }

    [Fact]
    public void MergesFieldsIntoOneThatTakesTheirValuesAndTheirPlaceInTemplates()
    {
        FieldInfo vendor = Field.Create(new FieldInfo(FieldType.String) { Name = "Vendor" }, false, session);
        Field.Create(new FieldInfo(FieldType.String) { Name = "Supplier" }, false, session);
        // Invoice lists Supplier before Vendor, and after the merge it lists only Company, so the
        // merged field takes one place in the template in place of both.
        NewTemplate("Invoice", "Supplier", "Vendor");
        int a = NewDocument("a", "Vendor", "ACME");
        int b = NewDocument("b", "Supplier", "Globex");

        // Vendor is first in the list and its id is expected back, so the merged field keeps that
        // id under the new name Company; Fail does not throw here because no document holds values
        // in both fields.
        int merged = Field.MergeFields(new[] { "Vendor", "Supplier" }, "Company", FieldMergeResolutionStrategy.Fail, FieldMergeOptions.None, session);

        Assert.Equal(vendor.Id, merged);
        Assert.Equal(merged, Field.GetInfo("Company", session).Id);
        // Supplier is gone by name after the merge, while document b's Supplier value Globex is
        // read under Company.
        Assert.Throws<ObjectNotFoundException>(() => Field.GetInfo("Supplier", session));
        Assert.Equal("ACME", Entry.GetFieldValues(a, session)["Company"]);
        Assert.Equal("Globex", Entry.GetFieldValues(b, session)["Company"]);
        Assert.Equal(new[] { "Company" }, Template.GetInfo("Invoice", session).Fields.Select(f => f.Name));
    }

    [Fact]
    public void MergeResolvesConflictingValuesAndTakenNamesAsAsked()
    {
        Field.Create(new FieldInfo(FieldType.String) { Name = "Vendor" }, false, session);
        Field.Create(new FieldInfo(FieldType.String) { Name = "Supplier" }, false, session);
        Field.Create(new FieldInfo(FieldType.Number) { Name = "Amount" }, false, session);
        NewTemplate("Invoice", "Vendor", "Supplier");
        int doc = NewDocument("a", "Vendor", "ACME", "Supplier", "Globex");
        string[] both = { "Vendor", "Supplier" };

        // Document a has values in both fields, so the Fail strategy throws, and the next
        // assertion shows that the failed merge left Supplier and its value in place.
        Assert.Throws<ObnevioRepositoryException>(() => Field.MergeFields(both, "Company", FieldMergeResolutionStrategy.Fail, FieldMergeOptions.None, session));
        Assert.Equal("Globex", Entry.GetFieldValues(doc, session)["Supplier"]);
        Assert.Throws<ObnevioRepositoryException>(() => Field.MergeFields(new[] { "Vendor", "Amount" }, "Vendor", FieldMergeResolutionStrategy.Fail, FieldMergeOptions.None, session));
        // MakeMultivalue settles the value conflict, but the target name Amount belongs to an
        // existing field, so without AutoRename the merge throws DuplicateObjectException.
        Assert.Throws<DuplicateObjectException>(() => Field.MergeFields(both, "Amount", FieldMergeResolutionStrategy.MakeMultivalue, FieldMergeOptions.None, session));

        // AutoRename names the merged field Amount (2) because Amount is taken, and
        // RemoveFromTemplates leaves Invoice with no fields at all rather than putting the merged
        // field in.
        Field.MergeFields(both, "Amount", FieldMergeResolutionStrategy.MakeMultivalue, FieldMergeOptions.AutoRename | FieldMergeOptions.RemoveFromTemplates, session);

        FieldInfo merged = Field.GetInfo("Amount (2)", session);
        Assert.True(merged.IsMultiValue);
        // The multivalue field holds both conflicting values in source-list order: Vendor's ACME,
        // then Supplier's Globex.
        Assert.Equal(new[] { "ACME", "Globex" }, ((IEnumerable<object>)Entry.GetFieldValues(doc, session)["Amount (2)"]).Cast<string>());
        Assert.Empty(Template.GetInfo("Invoice", session).Fields);
    }

    [Fact]
    public void AVersionKeepsTheFieldDefinitionItWasMadeUnderAfterTheFieldChangesAndGoes()
    {
        // Length 20 and the description Who sold it are what version 1 must still report after the
        // field changes to 40 and a new description, and after the field is deleted.
        Field.Create(new FieldInfo(FieldType.String) { Name = "Vendor", Length = 20, Description = "Who sold it" }, false, session);
        int docId = NewDocument("contract", "Vendor", "ACME");
        DocumentInfo doc = Document.GetDocumentInfo(docId, session);
        // Version control starts before the field is changed; version 1, read below, keeps the
        // definition that held at that point.
        doc.PutUnderVersionControl();
        FieldInfo vendor = Field.GetInfo("Vendor", session);
        vendor.Description = "The supplier";
        vendor.Length = 40;
        vendor.Save();
        DocumentVersion first = new DocumentVersion(docId, 1, session);

        FieldInfo then = first.GetFieldInfo("Vendor");
        Assert.Equal("Who sold it", then.Description);
        Assert.Equal(20, then.Length);
        Field.Delete("Vendor", session);
        Assert.Throws<ObjectNotFoundException>(() => Field.GetInfo("Vendor", session));
        // The version looks up names without regard to case, so lower-case vendor finds the old
        // definition even after the field is deleted; Amount, a field the version never had,
        // throws ObjectNotFoundException.
        Assert.Equal("Who sold it", first.GetFieldInfo("vendor").Description);
        Assert.Throws<ObjectNotFoundException>(() => first.GetFieldInfo("Amount"));
    }

    [Fact]
    public void FormLogicRulesAreCreatedReadRelatedRunAsLookupsChangedAndDeleted()
    {
        // Builds \Letters with the documents alpha, gamma and beta and a subfolder Old, then
        // registers the entry table under the schema LF as the external table Docs, so that rules
        // and queries can read entry rows.
        int folder = Folder.Create(Folder.GetRootFolder(session), "Letters", EntryNameOption.None, session);
        foreach (string letter in new[] { "alpha", "gamma", "beta" })
        {
            Document.Create("\\Letters\\" + letter, null, EntryNameOption.None, session);
        }
        Folder.Create("\\Letters\\Old", null, EntryNameOption.None, session);
        LfExternalTable.Register("Docs", null, "LF", "entry", session);
        int docs = LfExternalTable.GetInfo("Docs", session).Id;
        int folderField = Field.Create(new FieldInfo(FieldType.LongInteger) { Name = "Folder" }, false, session).Id;
        int nameField = Field.Create(new FieldInfo(FieldType.String) { Name = "Name" }, false, session).Id;
        int kindField = Field.Create(new FieldInfo(FieldType.String) { Name = "Kind" }, false, session).Id;
        int template = NewTemplate("Filing", "Folder", "Name", "Kind").Id;

        // Folder's rule is bound to column parent_id of Docs and has no parent fields.
        FormLogicRule.Create(new FormLogicRuleInfo { TemplateId = template, FieldId = folderField, BoundTable = docs, BoundColumn = "parent_id" }, session);
        // Name's rule lists entry_name descending and names Folder in ParentFields, so its lookup
        // is filtered by the Folder value given at lookup time.
        FormLogicRule.Create(new FormLogicRuleInfo { TemplateId = template, FieldId = nameField, BoundTable = docs, BoundColumn = "entry_name", SortDirection = SortDirection.Descending, Validate = true, ParentFields = new[] { folderField } }, session);
        // Kind has no bound table but two queries: the first has a condition, requires a value and
        // uses the :Folder parameter; the second lists every distinct entry type.
        FormLogicRule.Create(new FormLogicRuleInfo
        {
            TemplateId = template,
            FieldId = kindField,
            Queries = new[]
            {
                new FormLogicQuery { Query = "SELECT entry_name FROM LF.entry WHERE parent_id = :Folder AND type = 'F'", Condition = "in a folder", ValueRequired = true },
                new FormLogicQuery { Query = "SELECT DISTINCT type FROM LF.entry ORDER BY type" },
            },
        }, session);

        FormLogicRuleInfo name = FormLogicRule.GetInfo(template, nameField, session);
        Assert.Equal("entry_name", name.BoundColumn);
        Assert.Equal(docs, name.BoundTable);
        Assert.Equal(SortDirection.Descending, name.SortDirection);
        Assert.True(name.Validate);
        Assert.Equal(new[] { folderField }, name.ParentFields);
        FormLogicQuery[] kindQueries = FormLogicRule.GetInfo(template, kindField, session).Queries;
        // The second query was made without a condition and reads back with an empty string, not
        // null.
        Assert.Equal(new[] { "in a folder", "" }, kindQueries.Select(q => q.Condition));
        Assert.True(kindQueries[0].ValueRequired);
        // GetAll returns Folder, Name, Kind, which is both the order the fields were created in
        // and the order of their ids.
        Assert.Equal(new[] { folderField, nameField, kindField }, FormLogicRule.GetAll(template, session).Cast<FormLogicRuleInfo>().Select(r => r.FieldId));
        Assert.Equal(new[] { folderField }, FormLogicRule.GetRelatedFields(template, nameField, FormLogicRuleRelationship.Ancestors, session));
        // Folder's children are Name, which lists it as a parent, and Kind, whose first query uses
        // :Folder.
        Assert.Equal(new[] { nameField, kindField }, FormLogicRule.GetRelatedFields(template, folderField, FormLogicRuleRelationship.Children, session));

        FieldValueCollection values = new FieldValueCollection();
        values.Add("Folder", (long)folder);
        // Sorting ignores case, so Old falls after gamma: descending gives Old, gamma, beta,
        // alpha, and ascending later gives the reverse.
        Assert.Equal(new object[] { "Old", "gamma", "beta", "alpha" }, Rows(FormLogicRule.GetDataReader(template, nameField, values, session)));
        // index goes in as -1 and comes back as the position of the query that answered: 0 here,
        // because a Folder value is given, and the first query's folders of type F under \Letters
        // are only Old.
        int index = -1;
        Assert.Equal(new object[] { "Old" }, Rows(FormLogicRule.GetDataReader(template, kindField, values, ref index, session)));
        Assert.Equal(0, index);
        index = -1;
        // With no Folder value the second query answers instead, with index 1 and the distinct
        // types D and F.
        Assert.Equal(new object[] { "D", "F" }, Rows(FormLogicRule.GetDataReader(template, kindField, new FieldValueCollection(), ref index, session)));
        Assert.Equal(1, index);

        name.SortDirection = SortDirection.Ascending;
        // Save stores the new sort direction, and the rule's own GetDataReader then lists the
        // names ascending.
        name.Save();
        Assert.Equal(new object[] { "alpha", "beta", "gamma", "Old" }, Rows(name.GetDataReader(values)));
        FormLogicRule.Delete(template, nameField, session);
        Assert.Throws<ObjectNotFoundException>(() => FormLogicRule.GetInfo(template, nameField, session));
        // This overload deletes every remaining rule of the template, Folder's and Kind's, leaving
        // none.
        FormLogicRule.Delete(template, session);
        Assert.Empty(Template.GetInfo("Filing", session).GetFormLogicRules());
    }

    [Fact]
    public void FormLogicRulesRefuseDuplicatesOutsideFieldsUnknownTablesAndFaultyQueriesAndGoWithTheirField()
    {
        int inside = Field.Create(new FieldInfo(FieldType.String) { Name = "Inside" }, false, session).Id;
        int outside = Field.Create(new FieldInfo(FieldType.String) { Name = "Outside" }, false, session).Id;
        int template = NewTemplate("Form", "Inside").Id;
        // No table is registered in this test, so BoundTable 7 has nothing behind it; Create
        // accepts it, and only the GetDataReader call below throws ObjectNotFoundException.
        FormLogicRule.Create(new FormLogicRuleInfo { TemplateId = template, FieldId = inside, BoundTable = 7, BoundColumn = "entry_name" }, session);

        // A second rule for the same template and field is a duplicate; a rule for a field that
        // the template does not list is not found.
        Assert.Throws<DuplicateObjectException>(() => FormLogicRule.Create(new FormLogicRuleInfo { TemplateId = template, FieldId = inside }, session));
        Assert.Throws<ObjectNotFoundException>(() => FormLogicRule.Create(new FormLogicRuleInfo { TemplateId = template, FieldId = outside }, session));
        Assert.Throws<ObjectNotFoundException>(() => FormLogicRule.GetDataReader(template, inside, new FieldValueCollection(), session));
        FormLogicRuleInfo rule = FormLogicRule.GetInfo(template, inside, session);
        // The query has no column list, so Save throws error code 9084, and the next assertion
        // shows that the stored rule kept its empty query list.
        rule.Queries = new[] { new FormLogicQuery { Query = "SELECT FROM LF.entry" } };
        Assert.Equal(9084, Assert.Throws<ObnevioRepositoryException>(() => rule.Save()).ErrorCode);
        Assert.Empty(FormLogicRule.GetInfo(template, inside, session).Queries);
        // Deleting the field also deletes its form logic rule in the template.
        Field.Delete("Inside", session);
        Assert.Empty(Template.GetInfo("Form", session).GetFormLogicRules());
    }

    private static object[] Rows(LfDataReader reader)
    {
        List<object> rows = new List<object>();
        // The using disposes the reader even when Read or GetValue throws, so each reader passed
        // in is used once.
        using (reader)
        {
            while (reader.Read())
            {
                // Only column 0 is kept, one object per row.
                rows.Add(reader.GetValue(0));
            }
        }
        return rows.ToArray();
    }
}
