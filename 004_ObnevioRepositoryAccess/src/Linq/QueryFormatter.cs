/*
 * Turns a select expression tree into query text plus an ordered list of bind-variable values.
 * Format creates a fresh formatter, walks the tree once and pairs the built text with the
 * collected values in a QueryCommand. Every visit method appends to one shared StringBuilder in
 * tree order. Each non-null constant takes the next :pN name, and its value goes into the values
 * list at the same index, so names and values line up because both are written in the same walk.
 * Visit lets through only the node kinds handled here, and boolean operands go through
 * VisitPredicate so that a bare bool value becomes a comparison.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Text;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// The text of a query and the values of its bind variables :p0, :p1, ... in that order.
    /// </summary>
    internal sealed class QueryCommand
    {
        public QueryCommand(string commandText, ReadOnlyCollection<object> parameterValues)
        {
            this.CommandText = commandText;
            this.ParameterValues = parameterValues;
        }

        public string CommandText { get; private set; }
        /// <summary>
        /// Entry i holds the value for the name :pi in CommandText.
        /// </summary>
        public ReadOnlyCollection<object> ParameterValues { get; private set; }
    }

    /// <summary>
    /// Writes a select as the query text the server takes. Every value goes in as a bind
    /// variable; a node the server can't compute throws NotSupportedException.
    /// </summary>
    internal sealed class QueryFormatter : ExpressionVisitor
    {
        /// <summary>
        /// Shared output of the walk: the text so far, and the bind values, whose current count is
        /// the index of the next :pN name.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private List<object> values = new List<object>();

        /// <summary>
        /// Instances are created only inside this class, by Format, so each walk starts with empty
        /// text and numbering at :p0.
        /// </summary>
        private QueryFormatter()
        {
        }

        public static QueryCommand Format(SelectExpression select)
        {
            QueryFormatter formatter = new QueryFormatter();
            // The visit's result is ignored; the output is what the walk appends to sb and values.
            formatter.Visit(select);
            return new QueryCommand(formatter.sb.ToString(), formatter.values.AsReadOnly());
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the ProjectionExpression exclusion applies
        /// only to the LFBaseExpression test. Null passes, and so do binary, unary and constant
        /// nodes. Any other kind, such as a member access or method call left in the tree, throws.
        /// </summary>
        protected override Expression Visit(Expression exp)
        {
            if (exp == null || exp is LFBaseExpression && !(exp is ProjectionExpression)
                || exp is BinaryExpression || exp is UnaryExpression || exp is ConstantExpression)
            {
                return base.Visit(exp);
            }
            throw new NotSupportedException(string.Format("The expression '{0}' is not supported", exp));
        }

        /// <summary>
        /// A bool that is not a condition, as a bool column, is compared with true.
        /// </summary>
        private void VisitPredicate(Expression exp)
        {
            // The operand is written first and the comparison is appended after it. For example, a
            // bool column Active as a whole WHERE clause becomes "t0.Active = :p0" with values[0]
            // = true.
            this.Visit(exp);
            if (!IsPredicate(exp))
            {
                this.sb.Append(" = ");
                this.WriteParameter(true);
            }
        }

        /// <summary>
        /// And and Or count as conditions only when their type is bool. Comparisons and Not always
        /// count, and so do IsNull, Exists and In nodes. Anything else, such as a column or
        /// constant, is a value that VisitPredicate must compare with true.
        /// </summary>
        private static bool IsPredicate(Expression exp)
        {
            switch (exp.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    return exp.Type == typeof(bool);
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.Not:
                    return true;
                default:
                    return exp is IsNullExpression || exp is ExistsExpression || exp is InExpression;
            }
        }

        private void WriteParameter(object value)
        {
            // The index is read before Add, so the first value is :p0 at values[0] and the second
            // is :p1 at values[1].
            this.sb.Append(":p").Append(this.values.Count);
            this.values.Add(value);
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            this.sb.Append("SELECT ");
            if (select.IsDistinct)
            {
                this.sb.Append("DISTINCT ");
            }
            // With no declared columns the select list is "*".
            if (select.Columns.Count == 0)
            {
                this.sb.Append("*");
            }
            for (int i = 0; i < select.Columns.Count; i++)
            {
                ColumnDeclaration column = select.Columns[i];
                if (i > 0)
                {
                    this.sb.Append(", ");
                }
                this.Visit(column.Expression);
                ColumnExpression c = column.Expression as ColumnExpression;
                // The alias is written unless the expression is a column with the declared name.
                // Column t0.Name declared as Name writes "t0.Name"; declared as Title it writes
                // "t0.Name AS Title".
                if (c == null || c.Name != column.Name)
                {
                    this.sb.Append(" AS ").Append(column.Name);
                }
            }
            if (select.From != null)
            {
                this.sb.Append(" FROM ");
                this.VisitSource(select.From);
            }
            if (select.Where != null)
            {
                this.sb.Append(" WHERE ");
                // The WHERE condition goes through VisitPredicate, so a plain bool value there
                // still forms a valid condition.
                this.VisitPredicate(select.Where);
            }
            if (select.GroupBy != null && select.GroupBy.Count > 0)
            {
                this.sb.Append(" GROUP BY ");
                for (int i = 0; i < select.GroupBy.Count; i++)
                {
                    if (i > 0)
                    {
                        this.sb.Append(", ");
                    }
                    this.Visit(select.GroupBy[i]);
                }
            }
            if (select.OrderBy != null && select.OrderBy.Count > 0)
            {
                this.sb.Append(" ORDER BY ");
                for (int i = 0; i < select.OrderBy.Count; i++)
                {
                    if (i > 0)
                    {
                        this.sb.Append(", ");
                    }
                    this.Visit(select.OrderBy[i].Expression);
                    // Only Descending adds a keyword; any other order type writes the expression
                    // alone.
                    if (select.OrderBy[i].OrderType == OrderType.Descending)
                    {
                        this.sb.Append(" DESC");
                    }
                }
            }
            // The node is returned unchanged; the walk builds text and does not rewrite the tree.
            return select;
        }

        private void VisitSource(Expression source)
        {
            // A table is written as "Name Alias", for example "Orders t0". A nested select is
            // wrapped as "(SELECT ...) t1". Anything else, such as a join, goes back through
            // Visit, which routes a join to VisitJoin.
            TableExpression table = source as TableExpression;
            SelectExpression select = source as SelectExpression;
            if (table != null)
            {
                this.sb.Append(table.Name).Append(" ").Append(table.Alias);
            }
            else if (select != null)
            {
                this.sb.Append("(");
                this.Visit(select);
                this.sb.Append(") ").Append(select.Alias);
            }
            else
            {
                this.Visit(source);
            }
        }

        protected override Expression VisitJoin(JoinExpression join)
        {
            this.VisitSource(join.Left);
            // A join type not listed here writes nothing between the two sources.
            switch (join.Join)
            {
                case JoinType.CrossJoin:
                    this.sb.Append(" CROSS JOIN ");
                    break;
                case JoinType.InnerJoin:
                    this.sb.Append(" INNER JOIN ");
                    break;
                case JoinType.CrossApply:
                    this.sb.Append(" CROSS APPLY ");
                    break;
                case JoinType.OuterApply:
                    this.sb.Append(" OUTER APPLY ");
                    break;
            }
            this.VisitSource(join.Right);
            // ON is written only when a condition exists. A join without one, such as a cross
            // join, ends after the right source.
            if (join.Condition != null)
            {
                this.sb.Append(" ON ");
                this.VisitPredicate(join.Condition);
            }
            return join;
        }

        protected override Expression VisitColumn(ColumnExpression column)
        {
            // A column with a null or empty alias is written by name alone.
            if (!string.IsNullOrEmpty(column.Alias))
            {
                this.sb.Append(column.Alias).Append(".");
            }
            this.sb.Append(column.Name);
            return column;
        }

        protected override Expression VisitAggregate(AggregateExpression aggregate)
        {
            switch (aggregate.AggregateType)
            {
                case AggregateType.Count:
                    this.sb.Append("COUNT(");
                    break;
                case AggregateType.Min:
                    this.sb.Append("MIN(");
                    break;
                case AggregateType.Max:
                    this.sb.Append("MAX(");
                    break;
                case AggregateType.Sum:
                    this.sb.Append("SUM(");
                    break;
                case AggregateType.Average:
                    this.sb.Append("AVG(");
                    break;
            }
            if (aggregate.IsDistinct)
            {
                this.sb.Append("DISTINCT ");
            }
            // A null argument writes "*", as in "COUNT(*)". With IsDistinct and an argument the
            // result is, for example, "COUNT(DISTINCT t0.X)".
            if (aggregate.Argument != null)
            {
                this.Visit(aggregate.Argument);
            }
            else
            {
                this.sb.Append("*");
            }
            this.sb.Append(")");
            return aggregate;
        }

        protected override Expression VisitAggregateSubquery(AggregateSubqueryExpression aggregate)
        {
            // Only the wrapped subquery is written; the aggregate node adds no text of its own.
            return this.Visit(aggregate.AggregateAsSubquery);
        }

        protected override Expression VisitSubquery(SubqueryExpression subquery)
        {
            // An IN node holds either a select or a list of values. Each listed value is visited,
            // so constants become bind variables: "t0.Id IN (:p0, :p1)". An empty list writes "IN
            // ()".
            InExpression inExp = subquery as InExpression;
            if (inExp != null)
            {
                this.Visit(inExp.Expression);
                this.sb.Append(" IN (");
                if (inExp.Select != null)
                {
                    this.Visit(inExp.Select);
                }
                else
                {
                    for (int i = 0; i < inExp.Values.Count; i++)
                    {
                        if (i > 0)
                        {
                            this.sb.Append(", ");
                        }
                        this.Visit(inExp.Values[i]);
                    }
                }
                this.sb.Append(")");
                return subquery;
            }
            // Any other subquery is an EXISTS test or a bare subquery in parentheses.
            this.sb.Append(subquery is ExistsExpression ? "EXISTS(" : "(");
            this.Visit(subquery.Select);
            this.sb.Append(")");
            return subquery;
        }

        protected override Expression VisitIsNull(IsNullExpression isnull)
        {
            this.Visit(isnull.Expression);
            this.sb.Append(" IS NULL");
            return isnull;
        }

        protected override Expression VisitUnary(UnaryExpression u)
        {
            switch (u.NodeType)
            {
                case ExpressionType.Not:
                    // The operand goes through VisitPredicate, so negating a bool column writes
                    // "NOT (t0.Active = :p0)".
                    this.sb.Append("NOT (");
                    this.VisitPredicate(u.Operand);
                    this.sb.Append(")");
                    break;
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                    this.sb.Append("-");
                    this.Visit(u.Operand);
                    break;
                // Conversions and quotes pass their operand through, and no cast is written.
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.Quote:
                    this.Visit(u.Operand);
                    break;
                default:
                    throw new NotSupportedException(string.Format("The unary operator '{0}' is not supported", u.NodeType));
            }
            return u;
        }

        protected override Expression VisitBinary(BinaryExpression b)
        {
            string op;
            switch (b.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    op = "AND";
                    break;
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    op = "OR";
                    break;
                case ExpressionType.Equal:
                    op = "=";
                    break;
                case ExpressionType.NotEqual:
                    op = "<>";
                    break;
                case ExpressionType.LessThan:
                    op = "<";
                    break;
                case ExpressionType.LessThanOrEqual:
                    op = "<=";
                    break;
                case ExpressionType.GreaterThan:
                    op = ">";
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    op = ">=";
                    break;
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                    op = "+";
                    break;
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                    op = "-";
                    break;
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                    op = "*";
                    break;
                case ExpressionType.Divide:
                    op = "/";
                    break;
                case ExpressionType.Modulo:
                    op = "%";
                    break;
                default:
                    throw new NotSupportedException(string.Format("The binary operator '{0}' is not supported", b.NodeType));
            }
            // Logical operators require a bool left operand, so an integer & or | throws. Each
            // side is a predicate, and the pair is parenthesized so that mixed AND and OR keep the
            // tree's grouping.
            if (op == "AND" || op == "OR")
            {
                if (b.Left.Type != typeof(bool))
                {
                    throw new NotSupportedException(string.Format("The binary operator '{0}' is not supported", b.NodeType));
                }
                this.sb.Append("(");
                this.VisitPredicate(b.Left);
                this.sb.Append(" ").Append(op).Append(" ");
                this.VisitPredicate(b.Right);
                this.sb.Append(")");
                return b;
            }
            // A comparison with null is IS NULL or IS NOT NULL.
            if (op == "=" || op == "<>")
            {
                // Null may sit on either side. For example, x.Name == null writes "t0.Name IS
                // NULL", and no bind variable is added for the null.
                Expression other = IsNullConstant(b.Right) ? b.Left : IsNullConstant(b.Left) ? b.Right : null;
                if (other != null)
                {
                    this.Visit(other);
                    this.sb.Append(op == "=" ? " IS NULL" : " IS NOT NULL");
                    return b;
                }
            }
            // Every remaining operator is parenthesized, so the tree's nesting decides precedence:
            // (a + b) * c writes "((t0.A + t0.B) * t0.C)".
            this.sb.Append("(");
            this.Visit(b.Left);
            this.sb.Append(" ").Append(op).Append(" ");
            this.Visit(b.Right);
            this.sb.Append(")");
            return b;
        }

        private static bool IsNullConstant(Expression exp)
        {
            // Convert wrappers are stripped first, so a null that was converted to a nullable type
            // is still found.
            while (exp.NodeType == ExpressionType.Convert)
            {
                exp = ((UnaryExpression)exp).Operand;
            }
            return exp is ConstantExpression && ((ConstantExpression)exp).Value == null;
        }

        protected override Expression VisitConstant(ConstantExpression c)
        {
            // A null constant is written as the literal NULL. This is reached only outside an = or
            // <> comparison with null, which is written as IS NULL or IS NOT NULL instead.
            if (c.Value == null)
            {
                this.sb.Append("NULL");
            }
            else
            {
                this.WriteParameter(c.Value);
            }
            return c;
        }
    }
}
