using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Moves each ORDER BY to the outermost select of the query, where alone the server keeps it.
    /// The ordering of a select comes first and those of its sources follow, so a later OrderBy
    /// sorts first and the earlier ones act as ThenBy. A select in between carries the orderings
    /// up as its columns; a grouped, distinct or aggregate one drops those of its source.
    /// </summary>
    internal sealed class OrderByRewriter : ExpressionVisitor
    {
        private List<OrderClause> gatheredOrderings;
        private bool isOuterMostSelect = true;

        private OrderByRewriter()
        {
        }

        public static Expression Rewrite(Expression expression)
        {
            return new OrderByRewriter().Visit(expression);
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            bool saveIsOuterMostSelect = this.isOuterMostSelect;
            try
            {
                this.isOuterMostSelect = false;
                select = (SelectExpression)base.VisitSelect(select);
                // Grouping, DISTINCT or an aggregate drops the order of the source.
                if ((select.GroupBy != null && select.GroupBy.Count > 0) || select.IsDistinct
                    || select.Columns.Any(c => c.Expression is AggregateExpression))
                {
                    this.gatheredOrderings = null;
                }
                if (select.OrderBy != null && select.OrderBy.Count > 0)
                {
                    List<OrderClause> orderings = new List<OrderClause>(select.OrderBy);
                    if (this.gatheredOrderings != null)
                    {
                        orderings.AddRange(this.gatheredOrderings);
                    }
                    this.gatheredOrderings = orderings;
                }
                ReadOnlyCollection<ColumnDeclaration> columns = select.Columns;
                List<OrderClause> orderBy = saveIsOuterMostSelect ? this.gatheredOrderings : null;
                if (this.gatheredOrderings != null && !saveIsOuterMostSelect)
                {
                    columns = this.RebindOrderings(select.Alias, columns);
                }
                if (orderBy != null || select.OrderBy != null || columns != select.Columns)
                {
                    return new SelectExpression(select.Type, select.Alias, columns, select.From, select.Where, select.GroupBy, orderBy, select.IsDistinct);
                }
                return select;
            }
            finally
            {
                this.isOuterMostSelect = saveIsOuterMostSelect;
            }
        }

        /// <summary>
        /// Each side of a join gathers its own orderings; the left's come first.
        /// </summary>
        protected override Expression VisitJoin(JoinExpression join)
        {
            Expression left = this.Visit(join.Left);
            List<OrderClause> leftOrderings = this.gatheredOrderings;
            this.gatheredOrderings = null;
            Expression right = this.Visit(join.Right);
            if (leftOrderings != null)
            {
                if (this.gatheredOrderings != null)
                {
                    leftOrderings.AddRange(this.gatheredOrderings);
                }
                this.gatheredOrderings = leftOrderings;
            }
            Expression condition = this.Visit(join.Condition);
            if (left != join.Left || right != join.Right || condition != join.Condition)
            {
                return new JoinExpression(join.Type, join.Join, left, right, condition);
            }
            return join;
        }

        /// <summary>
        /// Re-expresses the gathered orderings as columns of this select, adding the ones it does
        /// not list yet.
        /// </summary>
        private ReadOnlyCollection<ColumnDeclaration> RebindOrderings(string alias, ReadOnlyCollection<ColumnDeclaration> columns)
        {
            List<ColumnDeclaration> newColumns = new List<ColumnDeclaration>(columns);
            List<OrderClause> orderings = new List<OrderClause>();
            foreach (OrderClause ordering in this.gatheredOrderings)
            {
                ColumnDeclaration declaration = newColumns.FirstOrDefault(c => SameValue(c.Expression, ordering.Expression));
                if (declaration == null)
                {
                    string name = "c" + newColumns.Count;
                    while (newColumns.Any(c => c.Name == name))
                    {
                        name += "_";
                    }
                    declaration = new ColumnDeclaration(name, ordering.Expression);
                    newColumns.Add(declaration);
                }
                orderings.Add(new OrderClause(ordering.OrderType, new ColumnExpression(ordering.Expression.Type, alias, declaration.Name)));
            }
            this.gatheredOrderings = orderings;
            return newColumns.Count != columns.Count ? newColumns.AsReadOnly() : columns;
        }

        private static bool SameValue(Expression a, Expression b)
        {
            ColumnExpression ca = a as ColumnExpression;
            ColumnExpression cb = b as ColumnExpression;
            if (ca != null && cb != null)
                return ca.Alias == cb.Alias && ca.Name == cb.Name;
            return a == b;
        }

        /// <summary>
        /// A nested projection runs as its own command, so its source is an outermost select.
        /// </summary>
        protected override Expression VisitProjection(ProjectionExpression projection)
        {
            return this.VisitIsolated(projection, true, p => base.VisitProjection((ProjectionExpression)p));
        }

        /// <summary>
        /// The order of a subquery means nothing to the select around it, and is dropped.
        /// </summary>
        protected override Expression VisitSubquery(SubqueryExpression subquery)
        {
            return this.VisitIsolated(subquery, false, s => base.VisitSubquery((SubqueryExpression)s));
        }

        private Expression VisitIsolated(Expression expression, bool isOuterMost, System.Func<Expression, Expression> visit)
        {
            List<OrderClause> saveOrderings = this.gatheredOrderings;
            bool saveIsOuterMostSelect = this.isOuterMostSelect;
            this.gatheredOrderings = null;
            this.isOuterMostSelect = isOuterMost;
            try
            {
                return visit(expression);
            }
            finally
            {
                this.gatheredOrderings = saveOrderings;
                this.isOuterMostSelect = saveIsOuterMostSelect;
            }
        }
    }
}
