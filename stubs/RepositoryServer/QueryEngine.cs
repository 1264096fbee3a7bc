// Stand-in for the repository server's SQL engine: it parses the SELECT statements 004's data
// classes and Linq pipeline send (tables "LF.x t0", subqueries in FROM, INNER/CROSS JOIN, CROSS
// APPLY, comparisons, arithmetic, AND/OR/NOT, IS [NOT] NULL, IN, EXISTS, scalar subqueries,
// COUNT/MIN/MAX/SUM/AVG, GROUP BY, ORDER BY ... DESC, bind variables :name, and CONTEXTHITS(entry
// id, 'words'), the context hits of the words in the entry's page text) and evaluates them over
// tables the server builds from its in-memory repository.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// The column types of the query protocol, by their numbers.
    /// </summary>
    internal enum QueryColumnType
    {
        Unknown = 0,
        Int = 1,
        Int64 = 2,
        Decimal = 3,
        Boolean = 4,
        String = 5,
        DateTime = 7,
        Clob = 11,
        Edoc = 13,
        PropBlob = 22,
        ContextHit = 26,
    }

    /// <summary>
    /// A table or a query's result: the column names and types and the rows.
    /// </summary>
    internal sealed class QueryTable
    {
        public readonly List<string> Names = new List<string>();
        public readonly List<QueryColumnType> Types = new List<QueryColumnType>();
        public readonly List<object[]> Rows = new List<object[]>();

        public QueryTable Column(string name, QueryColumnType type)
        {
            Names.Add(name);
            Types.Add(type);
            return this;
        }

        public int Ordinal(string name)
        {
            return Names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A parsed statement and the names of its bind variables in the order they first appear.
    /// </summary>
    internal sealed class QueryPlan
    {
        public SelectStatement Statement;
        public List<string> BindNames = new List<string>();
        /// <summary>
        /// The tables the statement names, and for bind variables compared with a column, that
        /// column's name by the variable's position.
        /// </summary>
        public List<string> Tables = new List<string>();
        public Dictionary<int, string> BindColumns = new Dictionary<int, string>();
    }

    internal sealed class SelectStatement
    {
        public bool Distinct;
        /// <summary>
        /// The columns; none means "*".
        /// </summary>
        public List<KeyValuePair<QueryExpression, string>> Items = new List<KeyValuePair<QueryExpression, string>>();
        public QuerySource From;
        public QueryExpression Where;
        public List<QueryExpression> GroupBy = new List<QueryExpression>();
        public List<KeyValuePair<QueryExpression, bool>> OrderBy = new List<KeyValuePair<QueryExpression, bool>>();
    }

    internal abstract class QuerySource
    {
    }

    internal sealed class TableSource : QuerySource
    {
        public string Name;
        public string Alias;
    }

    internal sealed class SubquerySource : QuerySource
    {
        public SelectStatement Select;
        public string Alias;
    }

    internal sealed class JoinSource : QuerySource
    {
        public QuerySource Left;
        public QuerySource Right;
        /// <summary>
        /// INNER, CROSS or APPLY (CROSS APPLY).
        /// </summary>
        public string Kind;
        public QueryExpression On;
    }

    /// <summary>
    /// The rows in scope while an expression is evaluated: each alias's columns and the values
    /// of the current row, the rows of the current group, and the scope of the enclosing query.
    /// </summary>
    internal sealed class QueryScope
    {
        public Dictionary<string, QueryTable> Headers;
        public Dictionary<string, object[]> Row;
        public List<Dictionary<string, object[]>> Group;
        public QueryScope Outer;
        public QueryEngine Engine;

        public QueryScope WithRow(Dictionary<string, object[]> row)
        {
            return new QueryScope { Headers = Headers, Row = row, Outer = Outer, Engine = Engine };
        }
    }

    internal abstract class QueryExpression
    {
        public abstract object Evaluate(QueryScope scope);

        public virtual bool HasAggregate
        {
            get { return false; }
        }
    }

    internal sealed class ConstantExpression : QueryExpression
    {
        public object Value;

        public override object Evaluate(QueryScope scope)
        {
            return Value;
        }
    }

    internal sealed class BindExpression : QueryExpression
    {
        public int Position;

        public override object Evaluate(QueryScope scope)
        {
            return scope.Engine.Binds[Position];
        }
    }

    internal sealed class ColumnExpression : QueryExpression
    {
        public string Alias;
        public string Name;

        public override object Evaluate(QueryScope scope)
        {
            QueryTable header;
            int ordinal;
            QueryScope found = Resolve(scope, out header, out ordinal);
            object[] values;
            return found.Row != null && found.Row.TryGetValue(Alias ?? FindAlias(found), out values) ? values[ordinal] : null;
        }

        public QueryColumnType TypeIn(QueryScope scope)
        {
            QueryTable header;
            int ordinal;
            Resolve(scope, out header, out ordinal);
            return header.Types[ordinal];
        }

        private string FindAlias(QueryScope scope)
        {
            return scope.Headers.First(h => h.Value.Ordinal(Name) >= 0).Key;
        }

        /// <summary>
        /// The scope that holds the column, from the innermost outwards; an unqualified name must
        /// name one column of one alias there.
        /// </summary>
        private QueryScope Resolve(QueryScope scope, out QueryTable header, out int ordinal)
        {
            for (QueryScope s = scope; s != null; s = s.Outer)
            {
                if (Alias != null)
                {
                    if (s.Headers.TryGetValue(Alias, out header))
                    {
                        ordinal = header.Ordinal(Name);
                        if (ordinal < 0)
                        {
                            break;
                        }
                        return s;
                    }
                    continue;
                }
                List<QueryTable> holders = s.Headers.Values.Where(h => h.Ordinal(Name) >= 0).ToList();
                if (holders.Count > 1)
                {
                    throw RepositoryError.BadRequest(ErrorCode.AmbiguousColumns, "Ambiguous column " + Name);
                }
                if (holders.Count == 1)
                {
                    header = holders[0];
                    ordinal = header.Ordinal(Name);
                    return s;
                }
            }
            throw RepositoryError.BadRequest(ErrorCode.BadColumn, "Unknown column " + (Alias == null ? "" : Alias + ".") + Name);
        }
    }

    internal sealed class BinaryExpression : QueryExpression
    {
        public string Operator;
        public QueryExpression Left;
        public QueryExpression Right;

        public override bool HasAggregate
        {
            get { return Left.HasAggregate || Right.HasAggregate; }
        }

        public override object Evaluate(QueryScope scope)
        {
            if (Operator == "AND" || Operator == "OR")
            {
                bool? left = QueryEngine.Truth(Left.Evaluate(scope));
                bool stop = Operator == "OR";
                if (left == stop)
                {
                    return stop;
                }
                bool? right = QueryEngine.Truth(Right.Evaluate(scope));
                if (right == stop)
                {
                    return stop;
                }
                return left.HasValue && right.HasValue ? (object)!stop : null;
            }
            object a = Left.Evaluate(scope);
            object b = Right.Evaluate(scope);
            if (a == null || b == null)
            {
                return null;
            }
            switch (Operator)
            {
                case "=": return QueryEngine.Compare(a, b) == 0;
                case "<>": return QueryEngine.Compare(a, b) != 0;
                case "<": return QueryEngine.Compare(a, b) < 0;
                case "<=": return QueryEngine.Compare(a, b) <= 0;
                case ">": return QueryEngine.Compare(a, b) > 0;
                case ">=": return QueryEngine.Compare(a, b) >= 0;
            }
            decimal x = QueryEngine.Number(a);
            decimal y = QueryEngine.Number(b);
            if ((Operator == "/" || Operator == "%") && y == 0)
            {
                throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Division by zero");
            }
            bool integral = QueryEngine.IsIntegral(a) && QueryEngine.IsIntegral(b);
            switch (Operator)
            {
                case "+": return QueryEngine.Narrow(x + y, integral);
                case "-": return QueryEngine.Narrow(x - y, integral);
                case "*": return QueryEngine.Narrow(x * y, integral);
                case "/": return QueryEngine.Narrow(integral ? decimal.Truncate(x / y) : x / y, integral);
                default: return QueryEngine.Narrow(x % y, integral);
            }
        }
    }

    internal sealed class UnaryExpression : QueryExpression
    {
        /// <summary>
        /// NOT, - or IS NULL / IS NOT NULL.
        /// </summary>
        public string Operator;
        public QueryExpression Operand;

        public override bool HasAggregate
        {
            get { return Operand.HasAggregate; }
        }

        public override object Evaluate(QueryScope scope)
        {
            object value = Operand.Evaluate(scope);
            switch (Operator)
            {
                case "IS NULL":
                    return value == null;
                case "IS NOT NULL":
                    return value != null;
                case "NOT":
                    bool? truth = QueryEngine.Truth(value);
                    return truth.HasValue ? (object)!truth.Value : null;
                default:
                    return value == null ? null : QueryEngine.Narrow(-QueryEngine.Number(value), QueryEngine.IsIntegral(value));
            }
        }
    }

    /// <summary>
    /// IN over a list or a subquery, EXISTS, or a scalar subquery.
    /// </summary>
    internal sealed class SubqueryExpression : QueryExpression
    {
        public string Kind;
        public QueryExpression Operand;
        public List<QueryExpression> Values;
        public SelectStatement Select;

        public override bool HasAggregate
        {
            get { return Operand != null && Operand.HasAggregate; }
        }

        public override object Evaluate(QueryScope scope)
        {
            if (Kind == "IN" && Values != null)
            {
                object value = Operand.Evaluate(scope);
                return value == null ? null : (object)Values.Any(v => { object x = v.Evaluate(scope); return x != null && QueryEngine.Compare(value, x) == 0; });
            }
            QueryTable result = scope.Engine.Run(Select, scope);
            if (Kind == "EXISTS")
            {
                return result.Rows.Count > 0;
            }
            if (Kind == "IN")
            {
                object value = Operand.Evaluate(scope);
                return value == null ? null : (object)result.Rows.Any(r => r[0] != null && QueryEngine.Compare(value, r[0]) == 0);
            }
            if (result.Rows.Count > 1)
            {
                throw RepositoryError.BadRequest(ErrorCode.BadSyntax, "A scalar subquery returned more than one row.");
            }
            return result.Rows.Count == 0 ? null : result.Rows[0][0];
        }
    }

    /// <summary>
    /// CONTEXTHITS(entry id, words): what <see cref="QueryEngine.ContextHits"/> finds, or null
    /// when either argument is null.
    /// </summary>
    internal sealed class ContextHitsExpression : QueryExpression
    {
        public QueryExpression Entry;
        public QueryExpression Words;

        public override object Evaluate(QueryScope scope)
        {
            object entry = Entry.Evaluate(scope);
            object words = Words.Evaluate(scope);
            if (entry == null || words == null)
            {
                return null;
            }
            return scope.Engine.ContextHits((int)QueryEngine.Number(entry), Convert.ToString(words, CultureInfo.InvariantCulture));
        }
    }

    internal sealed class AggregateExpression : QueryExpression
    {
        public string Function;
        public bool Distinct;
        /// <summary>
        /// The argument; null for COUNT(*).
        /// </summary>
        public QueryExpression Argument;

        public override bool HasAggregate
        {
            get { return true; }
        }

        public override object Evaluate(QueryScope scope)
        {
            if (scope.Group == null)
            {
                throw RepositoryError.BadRequest(ErrorCode.BadSyntax, Function + " is not allowed here.");
            }
            if (Argument == null)
            {
                return scope.Group.Count;
            }
            List<object> values = scope.Group.Select(row => Argument.Evaluate(scope.WithRow(row))).Where(v => v != null).ToList();
            if (Distinct)
            {
                values = values.Distinct(QueryEngine.ValueComparer).ToList();
            }
            switch (Function)
            {
                case "COUNT":
                    return values.Count;
                case "MIN":
                    return values.Count == 0 ? null : values.Aggregate((m, v) => QueryEngine.Compare(v, m) < 0 ? v : m);
                case "MAX":
                    return values.Count == 0 ? null : values.Aggregate((m, v) => QueryEngine.Compare(v, m) > 0 ? v : m);
                case "SUM":
                    return values.Count == 0 ? null : QueryEngine.Narrow(values.Sum(v => QueryEngine.Number(v)), values.All(QueryEngine.IsIntegral));
                default:
                    return values.Count == 0 ? null : (object)(double)values.Average(v => QueryEngine.Number(v));
            }
        }
    }

    /// <summary>
    /// Runs statements over the tables <see cref="Tables"/> hands out by name.
    /// </summary>
    internal sealed class QueryEngine
    {
        public static readonly IEqualityComparer<object> ValueComparer = new Comparer();

        public Func<string, QueryTable> Tables;
        public object[] Binds = new object[0];
        /// <summary>
        /// The context hits of words in an entry, or null when there are none.
        /// </summary>
        public Func<int, string, object> ContextHits;

        public QueryTable Run(SelectStatement select, QueryScope outer)
        {
            // The rows of FROM (one empty row when there is none), then WHERE.
            Dictionary<string, QueryTable> headers = new Dictionary<string, QueryTable>(StringComparer.OrdinalIgnoreCase);
            List<Dictionary<string, object[]>> rows = select.From == null
                ? new List<Dictionary<string, object[]>> { NewRow() }
                : Rows(select.From, outer, headers);
            QueryScope scope = new QueryScope { Headers = headers, Outer = outer, Engine = this };
            if (select.Where != null)
            {
                rows = rows.Where(r => Truth(select.Where.Evaluate(scope.WithRow(r))) == true).ToList();
            }

            // With GROUP BY or an aggregate, one scope per group; else one per row.
            List<QueryScope> scopes;
            if (select.GroupBy.Count > 0)
            {
                scopes = rows.GroupBy(r => select.GroupBy.Select(g => g.Evaluate(scope.WithRow(r))).ToArray(), new KeyComparer())
                    .Select(g => new QueryScope { Headers = headers, Row = g.First(), Group = g.ToList(), Outer = outer, Engine = this }).ToList();
            }
            else if (select.Items.Any(i => i.Key.HasAggregate))
            {
                scopes = new List<QueryScope> { new QueryScope { Headers = headers, Row = rows.FirstOrDefault(), Group = rows, Outer = outer, Engine = this } };
            }
            else
            {
                scopes = rows.Select(scope.WithRow).ToList();
            }

            List<KeyValuePair<QueryExpression, string>> items = select.Items;
            if (items.Count == 0)
            {
                items = headers.SelectMany(h => h.Value.Names.Select(n => new KeyValuePair<QueryExpression, string>(new ColumnExpression { Alias = h.Key, Name = n }, n))).ToList();
            }
            QueryTable result = new QueryTable();
            foreach (KeyValuePair<QueryExpression, string> item in items)
            {
                result.Column(item.Value, TypeOf(item.Key, scope));
            }
            List<KeyValuePair<object[], object[]>> output = new List<KeyValuePair<object[], object[]>>();
            QueryScope outputScope = new QueryScope { Headers = new Dictionary<string, QueryTable> { { "", result } }, Outer = outer, Engine = this };
            foreach (QueryScope s in scopes)
            {
                object[] values = items.Select(i => i.Key.Evaluate(s)).ToArray();
                // ORDER BY names the FROM columns, or else the output's.
                QueryScope orderScope = new QueryScope { Headers = headers, Row = s.Row, Group = s.Group, Engine = this,
                    Outer = new QueryScope { Headers = outputScope.Headers, Row = new Dictionary<string, object[]> { { "", values } }, Outer = outer, Engine = this } };
                output.Add(new KeyValuePair<object[], object[]>(values, select.OrderBy.Select(o => o.Key.Evaluate(orderScope)).ToArray()));
            }
            if (select.Distinct)
            {
                output = output.GroupBy(o => o.Key, new KeyComparer()).Select(g => g.First()).ToList();
            }
            if (select.OrderBy.Count > 0)
            {
                output.Sort((x, y) =>
                {
                    for (int i = 0; i < select.OrderBy.Count; i++)
                    {
                        int c = CompareForOrder(x.Value[i], y.Value[i]);
                        if (c != 0)
                        {
                            return select.OrderBy[i].Value ? -c : c;
                        }
                    }
                    return 0;
                });
            }
            for (int i = 0; i < result.Types.Count; i++)
            {
                // A column typed by none of its sources takes the type of its values.
                if (result.Types[i] == QueryColumnType.Unknown)
                {
                    object first = output.Select(o => o.Key[i]).FirstOrDefault(v => v != null);
                    result.Types[i] = first == null ? QueryColumnType.String : TypeOfValue(first);
                }
            }
            result.Rows.AddRange(output.Select(o => o.Key));
            return result;
        }

        /// <summary>
        /// The rows of a FROM source; each alias it brings into scope is added to headers.
        /// </summary>
        private List<Dictionary<string, object[]>> Rows(QuerySource source, QueryScope outer, Dictionary<string, QueryTable> headers)
        {
            TableSource table = source as TableSource;
            SubquerySource subquery = source as SubquerySource;
            if (table != null || subquery != null)
            {
                QueryTable rows = table != null ? Tables(table.Name) : Run(subquery.Select, outer);
                string alias = table != null ? table.Alias ?? table.Name : subquery.Alias;
                headers[alias] = rows;
                return rows.Rows.Select(r => new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase) { { alias, r } }).ToList();
            }

            JoinSource join = (JoinSource)source;
            List<Dictionary<string, object[]>> left = Rows(join.Left, outer, headers);
            List<Dictionary<string, object[]>> result = new List<Dictionary<string, object[]>>();
            if (join.Kind == "INNER" || join.Kind == "CROSS")
            {
                List<Dictionary<string, object[]>> right = Rows(join.Right, outer, headers);
                QueryScope scope = new QueryScope { Headers = headers, Outer = outer, Engine = this };
                foreach (Dictionary<string, object[]> l in left)
                {
                    foreach (Dictionary<string, object[]> r in right)
                    {
                        Dictionary<string, object[]> row = Merge(l, r);
                        if (join.On == null || Truth(join.On.Evaluate(scope.WithRow(row))) == true)
                        {
                            result.Add(row);
                        }
                    }
                }
                return result;
            }

            // APPLY: the right side is run once for each left row, which it may refer to.
            Dictionary<string, QueryTable> leftHeaders = new Dictionary<string, QueryTable>(headers, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, QueryTable> rightHeaders = new Dictionary<string, QueryTable>(StringComparer.OrdinalIgnoreCase);
            if (left.Count == 0)
            {
                Rows(join.Right, new QueryScope { Headers = leftHeaders, Outer = outer, Engine = this }, rightHeaders);
            }
            foreach (Dictionary<string, object[]> l in left)
            {
                rightHeaders.Clear();
                List<Dictionary<string, object[]>> right = Rows(join.Right, new QueryScope { Headers = leftHeaders, Row = l, Outer = outer, Engine = this }, rightHeaders);
                result.AddRange(right.Select(r => Merge(l, r)));
            }
            foreach (KeyValuePair<string, QueryTable> header in rightHeaders)
            {
                headers[header.Key] = header.Value;
            }
            return result;
        }

        private static Dictionary<string, object[]> NewRow()
        {
            return new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
        }

        private static Dictionary<string, object[]> Merge(Dictionary<string, object[]> a, Dictionary<string, object[]> b)
        {
            Dictionary<string, object[]> row = new Dictionary<string, object[]>(a, StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object[]> part in b)
            {
                row[part.Key] = part.Value;
            }
            return row;
        }

        /// <summary>
        /// The type a result column is declared with: a column's own type, COUNT's and AVG's, the
        /// argument's for the other aggregates; Unknown when only the values can tell.
        /// </summary>
        private static QueryColumnType TypeOf(QueryExpression expression, QueryScope scope)
        {
            ColumnExpression column = expression as ColumnExpression;
            AggregateExpression aggregate = expression as AggregateExpression;
            if (column != null)
            {
                return column.TypeIn(scope);
            }
            if (expression is ContextHitsExpression)
            {
                return QueryColumnType.ContextHit;
            }
            if (aggregate != null)
            {
                if (aggregate.Function == "COUNT")
                {
                    return QueryColumnType.Int;
                }
                if (aggregate.Function == "AVG")
                {
                    return QueryColumnType.Decimal;
                }
                QueryColumnType type = TypeOf(aggregate.Argument, scope);
                return aggregate.Function == "SUM" && type == QueryColumnType.Int ? QueryColumnType.Int64 : type;
            }
            return QueryColumnType.Unknown;
        }

        public static QueryColumnType TypeOfValue(object value)
        {
            if (value is bool)
            {
                return QueryColumnType.Boolean;
            }
            if (value is int)
            {
                return QueryColumnType.Int;
            }
            if (value is long)
            {
                return QueryColumnType.Int64;
            }
            if (value is decimal || value is double)
            {
                return QueryColumnType.Decimal;
            }
            if (value is DateTime)
            {
                return QueryColumnType.DateTime;
            }
            return QueryColumnType.String;
        }

        public static bool? Truth(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            throw RepositoryError.BadRequest(ErrorCode.BadSyntax, "A condition is expected, not a value.");
        }

        public static bool IsIntegral(object value)
        {
            return value is int || value is long || value is bool;
        }

        public static decimal Number(object value)
        {
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            if (value is int || value is long || value is decimal || value is double)
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            throw RepositoryError.BadRequest(ErrorCode.BadSyntax, "A number is expected, not \"" + value + "\".");
        }

        public static object Narrow(decimal value, bool integral)
        {
            if (!integral)
            {
                return value;
            }
            if (value >= int.MinValue && value <= int.MaxValue)
            {
                return (int)value;
            }
            return (long)value;
        }

        /// <summary>
        /// Compares two values that are not null: texts without regard to case, dates, and
        /// numbers (a truth value counting as 1 or 0).
        /// </summary>
        public static int Compare(object a, object b)
        {
            if (a is string && b is string)
            {
                return string.Compare((string)a, (string)b, StringComparison.OrdinalIgnoreCase);
            }
            if (a is DateTime || b is DateTime)
            {
                return ToDate(a).CompareTo(ToDate(b));
            }
            return Number(a).CompareTo(Number(b));
        }

        private static DateTime ToDate(object value)
        {
            DateTime date;
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            if (value is string && DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
            {
                return date;
            }
            throw RepositoryError.BadRequest(ErrorCode.BadSyntax, "A date is expected, not \"" + value + "\".");
        }

        /// <summary>
        /// Nulls sort first.
        /// </summary>
        private static int CompareForOrder(object a, object b)
        {
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }
            return Compare(a, b);
        }

        private sealed class Comparer : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b)
            {
                return a == null || b == null ? a == b : Compare(a, b) == 0;
            }

            public int GetHashCode(object value)
            {
                if (value is string)
                {
                    return StringComparer.OrdinalIgnoreCase.GetHashCode(value);
                }
                return value == null || value is DateTime ? 0 : Number(value).GetHashCode();
            }
        }

        private sealed class KeyComparer : IEqualityComparer<object[]>
        {
            public bool Equals(object[] a, object[] b)
            {
                return a.Length == b.Length && a.Select((v, i) => ValueComparer.Equals(v, b[i])).All(e => e);
            }

            public int GetHashCode(object[] key)
            {
                return key.Aggregate(17, (h, v) => h * 31 + ValueComparer.GetHashCode(v));
            }
        }
    }

    /// <summary>
    /// Reads a statement's text into a <see cref="QueryPlan"/>; a fault is refused with 9084.
    /// </summary>
    internal sealed class QueryParser
    {
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "DISTINCT", "FROM", "WHERE", "GROUP", "BY", "ORDER", "ASC", "DESC", "AS", "INNER", "CROSS",
            "JOIN", "APPLY", "ON", "AND", "OR", "NOT", "IS", "NULL", "IN", "EXISTS",
        };
        private static readonly string[] Aggregates = { "COUNT", "MIN", "MAX", "SUM", "AVG" };

        private readonly List<string> tokens = new List<string>();
        private readonly QueryPlan plan = new QueryPlan();
        private int position;

        private QueryParser(string text)
        {
            Tokenize(text);
        }

        public static QueryPlan Parse(string text)
        {
            QueryParser parser = new QueryParser(text);
            parser.plan.Statement = parser.Select();
            if (parser.position < parser.tokens.Count)
            {
                throw Fault("Unexpected \"" + parser.tokens[parser.position] + "\"");
            }
            return parser.plan;
        }

        private static RepositoryError Fault(string message)
        {
            return RepositoryError.BadRequest(ErrorCode.BadSyntax, message);
        }

        private void Tokenize(string text)
        {
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || (c == ':' && i + 1 < text.Length && (char.IsLetter(text[i + 1]) || text[i + 1] == '_')))
                {
                    i++;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                    {
                        i++;
                    }
                }
                else if (char.IsDigit(c))
                {
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                    {
                        i++;
                    }
                }
                else if (c == '\'')
                {
                    // A quote inside is written twice.
                    for (i++; ; i++)
                    {
                        if (i >= text.Length)
                        {
                            throw Fault("Unterminated quote");
                        }
                        if (text[i] == c)
                        {
                            if (i + 1 < text.Length && text[i + 1] == c)
                            {
                                i++;
                                continue;
                            }
                            i++;
                            break;
                        }
                    }
                }
                else if ((c == '<' || c == '>') && i + 1 < text.Length && (text[i + 1] == '=' || (c == '<' && text[i + 1] == '>')))
                {
                    i += 2;
                }
                else if ("(),.*+-/%=<>".IndexOf(c) >= 0)
                {
                    i++;
                }
                else
                {
                    throw Fault("Unexpected character '" + c + "'");
                }
                tokens.Add(text.Substring(start, i - start));
            }
        }

        private string Peek(int ahead = 0)
        {
            return position + ahead < tokens.Count ? tokens[position + ahead] : "";
        }

        private bool Is(string token, int ahead = 0)
        {
            return string.Equals(Peek(ahead), token, StringComparison.OrdinalIgnoreCase);
        }

        private bool Accept(string token)
        {
            if (Is(token))
            {
                position++;
                return true;
            }
            return false;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
            {
                throw Fault("\"" + token + "\" expected near \"" + Peek() + "\"");
            }
        }

        private string Identifier()
        {
            string token = Peek();
            if (token.Length == 0 || Keywords.Contains(token) || !(char.IsLetter(token[0]) || token[0] == '_'))
            {
                throw Fault("A name expected near \"" + token + "\"");
            }
            position++;
            return token;
        }

        private SelectStatement Select()
        {
            SelectStatement select = new SelectStatement();
            Expect("SELECT");
            select.Distinct = Accept("DISTINCT");
            if (!Accept("*"))
            {
                do
                {
                    QueryExpression expression = Expression();
                    string name = Accept("AS") ? Identifier() : (expression as ColumnExpression)?.Name ?? "expr" + select.Items.Count.ToString(CultureInfo.InvariantCulture);
                    select.Items.Add(new KeyValuePair<QueryExpression, string>(expression, name));
                }
                while (Accept(","));
            }
            if (Accept("FROM"))
            {
                select.From = Source();
            }
            if (Accept("WHERE"))
            {
                select.Where = Expression();
            }
            if (Accept("GROUP"))
            {
                Expect("BY");
                do
                {
                    select.GroupBy.Add(Expression());
                }
                while (Accept(","));
            }
            if (Accept("ORDER"))
            {
                Expect("BY");
                do
                {
                    QueryExpression key = Expression();
                    bool descending = Accept("DESC");
                    if (!descending)
                    {
                        Accept("ASC");
                    }
                    select.OrderBy.Add(new KeyValuePair<QueryExpression, bool>(key, descending));
                }
                while (Accept(","));
            }
            return select;
        }

        private QuerySource Source()
        {
            QuerySource source = PrimarySource();
            while (true)
            {
                string kind;
                if (Accept("INNER"))
                {
                    Expect("JOIN");
                    kind = "INNER";
                }
                else if (Is("CROSS") && Is("JOIN", 1))
                {
                    position += 2;
                    kind = "CROSS";
                }
                else if (Is("CROSS") && Is("APPLY", 1))
                {
                    position += 2;
                    kind = "APPLY";
                }
                else
                {
                    return source;
                }
                JoinSource join = new JoinSource { Left = source, Right = PrimarySource(), Kind = kind };
                if (kind == "INNER")
                {
                    Expect("ON");
                    join.On = Expression();
                }
                source = join;
            }
        }

        private QuerySource PrimarySource()
        {
            if (Accept("("))
            {
                SelectStatement select = Select();
                Expect(")");
                Accept("AS");
                return new SubquerySource { Select = select, Alias = Identifier() };
            }
            string name = Identifier();
            while (Accept("."))
            {
                name += "." + Identifier();
            }
            string alias = null;
            if (Accept("AS") || (Peek().Length > 0 && !Keywords.Contains(Peek()) && (char.IsLetter(Peek()[0]) || Peek()[0] == '_')))
            {
                alias = Identifier();
            }
            plan.Tables.Add(name);
            return new TableSource { Name = name, Alias = alias };
        }

        private QueryExpression Expression()
        {
            QueryExpression left = And();
            while (Accept("OR"))
            {
                left = new BinaryExpression { Operator = "OR", Left = left, Right = And() };
            }
            return left;
        }

        private QueryExpression And()
        {
            QueryExpression left = Not();
            while (Accept("AND"))
            {
                left = new BinaryExpression { Operator = "AND", Left = left, Right = Not() };
            }
            return left;
        }

        private QueryExpression Not()
        {
            if (Accept("NOT"))
            {
                return new UnaryExpression { Operator = "NOT", Operand = Not() };
            }
            return Comparison();
        }

        private QueryExpression Comparison()
        {
            QueryExpression left = Additive();
            string op = Peek();
            if (op == "=" || op == "<>" || op == "<" || op == "<=" || op == ">" || op == ">=")
            {
                position++;
                QueryExpression right = Additive();
                BindExpression bind = (left as BindExpression) ?? (right as BindExpression);
                ColumnExpression column = (left as ColumnExpression) ?? (right as ColumnExpression);
                if (bind != null && column != null)
                {
                    plan.BindColumns[bind.Position] = column.Name;
                }
                return new BinaryExpression { Operator = op, Left = left, Right = right };
            }
            if (Accept("IS"))
            {
                bool not = Accept("NOT");
                Expect("NULL");
                return new UnaryExpression { Operator = not ? "IS NOT NULL" : "IS NULL", Operand = left };
            }
            bool negated = Is("NOT") && Is("IN", 1);
            if (negated)
            {
                position++;
            }
            if (Accept("IN"))
            {
                Expect("(");
                SubqueryExpression inExpression = new SubqueryExpression { Kind = "IN", Operand = left };
                if (Is("SELECT"))
                {
                    inExpression.Select = Select();
                }
                else
                {
                    inExpression.Values = new List<QueryExpression>();
                    do
                    {
                        inExpression.Values.Add(Additive());
                    }
                    while (Accept(","));
                }
                Expect(")");
                return negated ? (QueryExpression)new UnaryExpression { Operator = "NOT", Operand = inExpression } : inExpression;
            }
            return left;
        }

        private QueryExpression Additive()
        {
            QueryExpression left = Multiplicative();
            while (Is("+") || Is("-"))
            {
                string op = tokens[position++];
                left = new BinaryExpression { Operator = op, Left = left, Right = Multiplicative() };
            }
            return left;
        }

        private QueryExpression Multiplicative()
        {
            QueryExpression left = Unary();
            while (Is("*") || Is("/") || Is("%"))
            {
                string op = tokens[position++];
                left = new BinaryExpression { Operator = op, Left = left, Right = Unary() };
            }
            return left;
        }

        private QueryExpression Unary()
        {
            if (Accept("-"))
            {
                return new UnaryExpression { Operator = "-", Operand = Unary() };
            }
            return Primary();
        }

        private QueryExpression Primary()
        {
            string token = Peek();
            if (token.Length == 0)
            {
                throw Fault("The statement ends too soon.");
            }
            if (Accept("("))
            {
                QueryExpression inner;
                if (Is("SELECT"))
                {
                    inner = new SubqueryExpression { Kind = "SCALAR", Select = Select() };
                }
                else
                {
                    inner = Expression();
                }
                Expect(")");
                return inner;
            }
            if (Accept("EXISTS"))
            {
                Expect("(");
                SubqueryExpression exists = new SubqueryExpression { Kind = "EXISTS", Select = Select() };
                Expect(")");
                return exists;
            }
            if (Accept("NULL"))
            {
                return new ConstantExpression();
            }
            if (char.IsDigit(token[0]))
            {
                position++;
                decimal number;
                if (!decimal.TryParse(token, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
                {
                    throw Fault("Bad number \"" + token + "\"");
                }
                return new ConstantExpression { Value = token.IndexOf('.') < 0 ? QueryEngine.Narrow(number, true) : number };
            }
            if (token[0] == '\'')
            {
                position++;
                return new ConstantExpression { Value = token.Substring(1, token.Length - 2).Replace("''", "'") };
            }
            if (token[0] == ':')
            {
                position++;
                string name = token.Substring(1);
                int index = plan.BindNames.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    index = plan.BindNames.Count;
                    plan.BindNames.Add(name);
                }
                return new BindExpression { Position = index };
            }
            string function = Aggregates.FirstOrDefault(a => string.Equals(a, token, StringComparison.OrdinalIgnoreCase));
            if (function != null && Is("(", 1))
            {
                position += 2;
                AggregateExpression aggregate = new AggregateExpression { Function = function };
                if (function == "COUNT" && Accept("*"))
                {
                    Expect(")");
                    return aggregate;
                }
                aggregate.Distinct = Accept("DISTINCT");
                aggregate.Argument = Expression();
                Expect(")");
                return aggregate;
            }
            if (string.Equals(token, "CONTEXTHITS", StringComparison.OrdinalIgnoreCase) && Is("(", 1))
            {
                position += 2;
                ContextHitsExpression hits = new ContextHitsExpression { Entry = Expression() };
                Expect(",");
                hits.Words = Expression();
                Expect(")");
                return hits;
            }
            string first = Identifier();
            if (Accept("."))
            {
                return new ColumnExpression { Alias = first, Name = Identifier() };
            }
            return new ColumnExpression { Name = first };
        }
    }
}
