using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Flattens the selects the binder stacked up. A source select that only lists columns is
    /// merged into the select over it; a select that only lists columns of its source select
    /// takes that source's place under its own alias; a join side that only lists the columns of a
    /// table becomes the table.
    /// </summary>
    internal sealed class RedundantSubqueryRemover : ExpressionVisitor
    {
        private RedundantSubqueryRemover()
        {
        }

        public static Expression Remove(Expression expression)
        {
            return new RedundantSubqueryRemover().Visit(expression);
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            select = (SelectExpression)base.VisitSelect(select);
            SelectExpression from;
            while ((from = select.From as SelectExpression) != null)
            {
                if (IsEmpty(from.GroupBy) && IsEmpty(from.OrderBy) && !from.IsDistinct && IsColumnsOnly(from))
                {
                    // The source only renames columns: read them straight from its own source.
                    ColumnMapper mapper = new ColumnMapper(from);
                    Expression where = mapper.Map(select.Where);
                    if (from.Where != null)
                    {
                        where = where != null ? Expression.AndAlso(from.Where, where) : from.Where;
                    }
                    select = new SelectExpression(select.Type, select.Alias, mapper.MapColumns(select.Columns), from.From, where,
                        mapper.MapList(select.GroupBy), mapper.MapOrderBy(select.OrderBy), select.IsDistinct);
                }
                else if (select.Where == null && IsEmpty(select.GroupBy) && !select.IsDistinct
                    && (IsEmpty(select.OrderBy) || IsEmpty(from.OrderBy))
                    && (!from.IsDistinct || select.Columns.Count == from.Columns.Count)
                    && select.Columns.All(c => c.Expression is ColumnExpression && ((ColumnExpression)c.Expression).Alias == from.Alias))
                {
                    // This select only renames (and perhaps orders) columns of its source: the
                    // source takes its place.
                    ColumnMapper mapper = new ColumnMapper(from);
                    select = new SelectExpression(select.Type, select.Alias, mapper.MapColumns(select.Columns), from.From, from.Where,
                        from.GroupBy, IsEmpty(select.OrderBy) ? from.OrderBy : mapper.MapOrderBy(select.OrderBy), from.IsDistinct);
                }
                else
                {
                    break;
                }
            }
            return select;
        }

        protected override Expression VisitJoin(JoinExpression join)
        {
            join = (JoinExpression)base.VisitJoin(join);
            Expression left = AsTable(join.Left);
            Expression right = AsTable(join.Right);
            if (left != join.Left || right != join.Right)
            {
                return new JoinExpression(join.Type, join.Join, left, right, join.Condition);
            }
            return join;
        }

        /// <summary>
        /// A select listing columns of one table under their own names reads the same as the
        /// table under the select's alias.
        /// </summary>
        private static Expression AsTable(Expression source)
        {
            SelectExpression select = source as SelectExpression;
            TableExpression table = select != null ? select.From as TableExpression : null;
            if (table != null && select.Where == null && IsEmpty(select.GroupBy) && IsEmpty(select.OrderBy) && !select.IsDistinct
                && select.Columns.All(c => c.Expression is ColumnExpression && ((ColumnExpression)c.Expression).Alias == table.Alias
                    && ((ColumnExpression)c.Expression).Name == c.Name))
            {
                return new TableExpression(table.Type, select.Alias, table.Name);
            }
            return source;
        }

        private static bool IsEmpty<T>(ICollection<T> list)
        {
            return list == null || list.Count == 0;
        }

        private static bool IsColumnsOnly(SelectExpression select)
        {
            return select.Columns.All(c => c.Expression is ColumnExpression);
        }

        /// <summary>
        /// Replaces the columns of a source select with the expressions they stand for.
        /// </summary>
        private sealed class ColumnMapper : ExpressionVisitor
        {
            private string alias;
            private Dictionary<string, Expression> columns;

            public ColumnMapper(SelectExpression source)
            {
                this.alias = source.Alias;
                this.columns = source.Columns.ToDictionary(c => c.Name, c => c.Expression);
            }

            public Expression Map(Expression expression)
            {
                return this.Visit(expression);
            }

            public System.Collections.ObjectModel.ReadOnlyCollection<ColumnDeclaration> MapColumns(System.Collections.ObjectModel.ReadOnlyCollection<ColumnDeclaration> list)
            {
                return this.VisitColumnDeclarations(list);
            }

            public System.Collections.ObjectModel.ReadOnlyCollection<Expression> MapList(System.Collections.ObjectModel.ReadOnlyCollection<Expression> list)
            {
                return this.VisitExpressionList(list);
            }

            public System.Collections.ObjectModel.ReadOnlyCollection<OrderClause> MapOrderBy(System.Collections.ObjectModel.ReadOnlyCollection<OrderClause> list)
            {
                return this.VisitOrderBy(list);
            }

            protected override Expression VisitColumn(ColumnExpression column)
            {
                Expression e;
                if (column.Alias == this.alias && this.columns.TryGetValue(column.Name, out e))
                    return e;
                return column;
            }
        }
    }
}
