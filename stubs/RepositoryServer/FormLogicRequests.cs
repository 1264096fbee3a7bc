// Stand-in for the repository server's form logic rules, /+LF/formlogicrule?psetid&propid: the
// rule of one field of a template, created with PUT (Overwrite F), changed with PUT (Overwrite T),
// read with GET (with op=rulecollection every rule of the template), removed with DELETE (with
// propid=0 all the template's rules). op=relatedprops names the fields a rule depends on
// (X-LF-Relationship 0) or the fields whose rules depend on it (1), and op=query runs the rule's
// data lookup for the field values of an LF:propvals body as a query operation, whose rows are
// then read through /+LF/query (QueryRequests.cs). A rule either lists the values of a column of a
// registered external table (lfe-tblId, bound_column), narrowed by its parent fields' values and
// sorted, or runs one of its own SQL queries, whose bind variables (":Name") name the template's
// fields. External tables can here only point at this stand-in's own tables (LF.entry,
// LF.prop_value), so every lookup runs over those. A query's condition is kept and given back,
// not evaluated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed class FormLogicRuleDef
    {
        public TemplateDef Template;
        public FieldDef Field;
        public bool Validate;
        public bool Required = true;
        /// <summary>
        /// The id of the external table and its column the values come from; its sort column
        /// (the bound column when empty) and direction.
        /// </summary>
        public int BoundTable;
        public string BoundColumn = "";
        public string SortColumn = "";
        public bool SortAscending = true;
        /// <summary>
        /// Ids of the fields whose values narrow the lookup of a rule without queries.
        /// </summary>
        public List<int> Parents = new List<int>();
        public List<FormLogicQueryDef> Queries = new List<FormLogicQueryDef>();
    }

    internal sealed class FormLogicQueryDef
    {
        public string Text;
        public string Condition = "";
        public bool ValueRequired;
    }

    public sealed partial class RepositoryServer
    {
        private readonly List<FormLogicRuleDef> formLogicRules = new List<FormLogicRuleDef>();

        private Response FormLogicRuleRequest(Request request, RepositorySession session)
        {
            int templateId = ParseInt(request.QueryValue("psetid"), "template id");
            TemplateDef template = repository.Templates.FirstOrDefault(t => t.Id == templateId);
            if (template == null)
            {
                throw new RepositoryError(404, ErrorCode.TemplateNotFound, "No template " + request.QueryValue("psetid"));
            }
            string op = request.QueryValue("op");
            if (op == "rulecollection" && request.Method == "GET")
            {
                return Xml(200, Collection(formLogicRules.Where(r => r.Template == template).Select(RuleXml)));
            }
            int fieldId = ParseInt(request.QueryValue("propid"), "field id");
            if (fieldId == 0 && request.Method == "DELETE")
            {
                formLogicRules.RemoveAll(r => r.Template == template);
                return new Response(204);
            }
            FieldDef field = template.Fields.FirstOrDefault(f => f.Id == fieldId);
            if (field == null)
            {
                throw new RepositoryError(404, ErrorCode.FieldNotFound, "No field " + fieldId.ToString(CultureInfo.InvariantCulture) + " in " + template.Name);
            }
            if (op == "relatedprops")
            {
                return RelatedFields(request, template, field);
            }
            FormLogicRuleDef rule = RuleOf(template, field);
            if (request.Method == "PUT")
            {
                bool create = request.Header("Overwrite") == "F";
                if (create && rule != null)
                {
                    throw RepositoryError.NameConflict("The rule of " + field.Name);
                }
                if (!create && rule == null)
                {
                    throw RepositoryError.NotFound("The rule of " + field.Name);
                }
                FormLogicRuleDef read = ReadRule(create ? new FormLogicRuleDef { Template = template, Field = field } : rule, ParseBody(request));
                if (create)
                {
                    formLogicRules.Add(read);
                }
                return new Response(create ? 201 : 200);
            }
            if (rule == null)
            {
                throw RepositoryError.NotFound("The rule of " + field.Name);
            }
            if (request.Method == "DELETE")
            {
                formLogicRules.Remove(rule);
                return new Response(204);
            }
            if (request.Method != "GET")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a form logic rule");
            }
            if (op == "query")
            {
                return RunLookup(request, session, rule);
            }
            XElement answer = RuleXml(rule);
            answer.Add(LfPrefix());
            return Xml(200, answer);
        }

        private FormLogicRuleDef RuleOf(TemplateDef template, FieldDef field)
        {
            return formLogicRules.FirstOrDefault(r => r.Template == template && r.Field == field);
        }

        /// <summary>
        /// Drops the rules of templates that are gone and of fields their template no longer holds.
        /// </summary>
        private void DropFormLogicRules()
        {
            formLogicRules.RemoveAll(r => !repository.Templates.Contains(r.Template) || !r.Template.Fields.Contains(r.Field));
        }

        /// <summary>
        /// Takes the settings an LF:formlogicrule body names (booleans as T/F); the others keep
        /// their values. Query texts are parsed here, so a faulty one is refused.
        /// </summary>
        private static FormLogicRuleDef ReadRule(FormLogicRuleDef rule, XElement xml)
        {
            foreach (XElement element in xml.Elements().Where(e => e.Name.Namespace == Cr))
            {
                string value = element.Value;
                switch (element.Name.LocalName)
                {
                    case "value_required": rule.Required = IsTrue(value); break;
                    case "sortasc": rule.SortAscending = IsTrue(value); break;
                    case "validate": rule.Validate = IsTrue(value); break;
                    case "bound_column": rule.BoundColumn = value; break;
                    case "sort_column": rule.SortColumn = value; break;
                    case "lfe-tblId": rule.BoundTable = ParseInt(value, "table id"); break;
                    case "parent_list":
                        rule.Parents = element.Elements(Cr + "parent_prop_id").Select(p => ParseInt(p.Value, "field id")).ToList();
                        break;
                    case "query_list":
                        List<FormLogicQueryDef> queries = element.Elements(Cr + "form_logic_query").Select(q => new FormLogicQueryDef
                        {
                            Text = (string)q.Element(Cr + "query_text") ?? "",
                            Condition = (string)q.Element(Cr + "query_condition") ?? "",
                            ValueRequired = IsTrue((string)q.Element(Cr + "value_required")),
                        }).ToList();
                        queries.ForEach(q => QueryParser.Parse(q.Text));
                        rule.Queries = queries;
                        break;
                }
            }
            return rule;
        }

        private static bool IsTrue(string value)
        {
            return value == "T" || value == "1";
        }

        private static string Flag(bool value)
        {
            return value ? "1" : "0";
        }

        private static XElement RuleXml(FormLogicRuleDef rule)
        {
            return new XElement(Cr + "formlogicrule",
                new XAttribute("psetid", rule.Template.Id),
                new XAttribute("propid", rule.Field.Id),
                new XElement(Cr + "validate", Flag(rule.Validate)),
                new XElement(Cr + "value_required", Flag(rule.Required)),
                new XElement(Cr + "lfe-tblId", rule.BoundTable),
                new XElement(Cr + "bound_column", rule.BoundColumn),
                new XElement(Cr + "sort_column", rule.SortColumn),
                new XElement(Cr + "sortasc", Flag(rule.SortAscending)),
                new XElement(Cr + "parent_list", ParentsOf(rule).Select(f => new XElement(Cr + "parent_prop_id", f.Id))),
                new XElement(Cr + "query_list", rule.Queries.Select(q => new XElement(Cr + "form_logic_query",
                    new XElement(Cr + "query_text", q.Text),
                    new XElement(Cr + "query_condition", q.Condition),
                    new XElement(Cr + "value_required", Flag(q.ValueRequired))))));
        }

        /// <summary>
        /// The template's fields a rule depends on: its parent fields, or for a rule with queries
        /// the fields its queries' bind variables name.
        /// </summary>
        private static IEnumerable<FieldDef> ParentsOf(FormLogicRuleDef rule)
        {
            if (rule.Queries.Count == 0)
            {
                return rule.Parents.Select(id => rule.Template.Fields.FirstOrDefault(f => f.Id == id)).Where(f => f != null);
            }
            List<string> names = rule.Queries.SelectMany(q => QueryParser.Parse(q.Text).BindNames).ToList();
            return rule.Template.Fields.Where(f => names.Contains(f.Name, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// op=relatedprops: with X-LF-Relationship 0 the ancestors (the fields the rule depends on,
        /// and theirs in turn), with 1 the children (the fields whose rules depend on this one).
        /// </summary>
        private Response RelatedFields(Request request, TemplateDef template, FieldDef field)
        {
            List<FieldDef> related = new List<FieldDef>();
            switch (request.Header("X-LF-Relationship"))
            {
                case "0":
                    AddAncestors(template, field, related);
                    break;
                case "1":
                    related.AddRange(formLogicRules.Where(r => r.Template == template && ParentsOf(r).Contains(field)).Select(r => r.Field));
                    break;
                default:
                    throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Bad relationship \"" + request.Header("X-LF-Relationship") + "\"");
            }
            return Xml(200, new XElement(Cr + "related_props", LfPrefix(), related.Select(f => new XElement(Cr + "related_prop_id", f.Id))));
        }

        private void AddAncestors(TemplateDef template, FieldDef field, List<FieldDef> found)
        {
            FormLogicRuleDef rule = RuleOf(template, field);
            foreach (FieldDef parent in rule == null ? Enumerable.Empty<FieldDef>() : ParentsOf(rule))
            {
                if (!found.Contains(parent))
                {
                    found.Add(parent);
                    AddAncestors(template, parent, found);
                }
            }
        }

        /// <summary>
        /// op=query&amp;index: runs the rule's lookup as a query operation, answered with its id in
        /// X-LF-OperationID. A rule with queries runs the one at index, or for -1 the first whose
        /// bind variables all have values, and tells which in LF:query_index.
        /// </summary>
        private Response RunLookup(Request request, RepositorySession session, FormLogicRuleDef rule)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement value in ParseBody(request).Elements().Where(e => e.Name.Namespace == Protocol.Fields))
            {
                XElement first = value.Elements(Cr + "v").FirstOrDefault();
                values[XmlConvert.DecodeName(value.Name.LocalName)] = first == null ? value.Value : first.Value;
            }
            QueryRun run = new QueryRun { Owner = session };
            XElement answer = new XElement(Cr + "opinfo", LfPrefix(), new XElement(Cr + "opid", run.Id.ToString()));
            if (rule.Queries.Count == 0)
            {
                run.Result = BoundLookup(rule, values);
            }
            else
            {
                int index = ParseInt(request.QueryValue("index") ?? "-1", "query index");
                if (index < 0)
                {
                    index = rule.Queries.FindIndex(q => QueryParser.Parse(q.Text).BindNames.All(n => values.ContainsKey(n) && values[n].Length > 0));
                    if (index < 0)
                    {
                        throw new RepositoryError(409, ErrorCode.InvalidOperation, "No query of the rule of " + rule.Field.Name + " has values for all its fields.");
                    }
                }
                else if (index >= rule.Queries.Count)
                {
                    throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "No query " + index.ToString(CultureInfo.InvariantCulture));
                }
                run.Plan = QueryParser.Parse(rule.Queries[index].Text);
                run.Binds = run.Plan.BindNames.Select(n => LookupValue(rule.Template.Fields.FirstOrDefault(f => string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase)), values)).ToArray();
                run.Result = new QueryEngine { Tables = QueryTableOf, Binds = run.Binds }.Run(run.Plan.Statement, null);
                answer.Add(new XElement(Cr + "query_index", index));
            }
            queries[run.Id] = run;
            return Xml(200, answer).With("X-LF-OperationID", run.Id.ToString());
        }

        /// <summary>
        /// The distinct values of the bound column, in the order of the sort column, of the rows
        /// whose columns match the values given for the parent fields (a parent's column is the one
        /// its own rule is bound to in the same table, else one named as the field); a parent with
        /// no value does not narrow the lookup.
        /// </summary>
        private QueryTable BoundLookup(FormLogicRuleDef rule, Dictionary<string, string> values)
        {
            ExternalTable external = externalTables.FirstOrDefault(t => t.Id == rule.BoundTable);
            if (external == null)
            {
                throw RepositoryError.NotFound("External table " + rule.BoundTable.ToString(CultureInfo.InvariantCulture));
            }
            QueryTable table = QueryTableOf(external.Schema + "." + external.Table);
            int column = ColumnOf(table, rule.BoundColumn);
            int sort = rule.SortColumn.Length == 0 ? column : ColumnOf(table, rule.SortColumn);
            IEnumerable<object[]> rows = table.Rows;
            foreach (FieldDef parent in ParentsOf(rule))
            {
                object value = LookupValue(parent, values);
                FormLogicRuleDef parentRule = RuleOf(rule.Template, parent);
                int parentColumn = ColumnOf(table, parentRule != null && parentRule.BoundTable == rule.BoundTable && parentRule.BoundColumn.Length > 0 ? parentRule.BoundColumn : parent.Name);
                if (value != null)
                {
                    rows = rows.Where(r => r[parentColumn] != null && QueryEngine.Compare(r[parentColumn], value) == 0);
                }
            }
            IComparer<object> order = Comparer<object>.Create((a, b) => a == null || b == null ? (a == null ? 1 : 0) - (b == null ? 1 : 0) : QueryEngine.Compare(a, b));
            rows = rule.SortAscending ? rows.OrderBy(r => r[sort], order) : rows.OrderByDescending(r => r[sort], order);
            QueryTable result = new QueryTable().Column(table.Names[column], table.Types[column]);
            result.Rows.AddRange(rows.Select(r => r[column]).Where(v => v != null).Distinct(QueryEngine.ValueComparer).Select(v => new[] { v }));
            return result;
        }

        private static int ColumnOf(QueryTable table, string name)
        {
            int ordinal = table.Ordinal(name);
            if (ordinal < 0)
            {
                throw RepositoryError.BadRequest(ErrorCode.BadColumn, "No column \"" + name + "\"");
            }
            return ordinal;
        }

        /// <summary>
        /// The value given for a field, in the field's type; null when none is given.
        /// </summary>
        private static object LookupValue(FieldDef field, Dictionary<string, string> values)
        {
            string text;
            object value;
            if (field == null || !values.TryGetValue(field.Name, out text) || text.Length == 0)
            {
                return null;
            }
            if (!FieldText.TryParse(field, text, out value))
            {
                throw RepositoryError.BadRequest(ErrorCode.BadFieldValue, "Bad value \"" + text + "\" of " + field.Name);
            }
            return value;
        }
    }
}
