using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Drops the columns of a select that nothing above it reads. The tree is walked from the top,
    /// and a select's own expressions are visited before its source, so each source knows which of
    /// its columns are used.
    /// </summary>
    internal sealed class UnusedColumnRemover : ExpressionVisitor
    {
        private Dictionary<string, HashSet<string>> allColumnsUsed = new Dictionary<string, HashSet<string>>();

        private UnusedColumnRemover()
        {
        }

        public static Expression Remove(Expression expression)
        {
            return new UnusedColumnRemover().Visit(expression);
        }

        private void MarkColumnAsUsed(string alias, string name)
        {
            HashSet<string> columns;
            if (!this.allColumnsUsed.TryGetValue(alias, out columns))
            {
                columns = new HashSet<string>();
                this.allColumnsUsed.Add(alias, columns);
            }
            columns.Add(name);
        }

        protected override Expression VisitColumn(ColumnExpression column)
        {
            this.MarkColumnAsUsed(column.Alias, column.Name);
            return column;
        }

        protected override Expression VisitSubquery(SubqueryExpression subquery)
        {
            // The column of a scalar or IN subquery is its value, read by no column reference.
            if (subquery.Select != null && !(subquery is ExistsExpression))
            {
                foreach (ColumnDeclaration column in subquery.Select.Columns)
                {
                    this.MarkColumnAsUsed(subquery.Select.Alias, column.Name);
                }
            }
            return base.VisitSubquery(subquery);
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            ReadOnlyCollection<ColumnDeclaration> columns = select.Columns;
            // DISTINCT compares every column, so a distinct select keeps them all.
            if (!select.IsDistinct)
            {
                HashSet<string> used;
                this.allColumnsUsed.TryGetValue(select.Alias, out used);
                List<ColumnDeclaration> kept = columns.Where(c => used != null && used.Contains(c.Name)).ToList();
                if (kept.Count != columns.Count)
                {
                    columns = kept.AsReadOnly();
                }
            }
            ReadOnlyCollection<ColumnDeclaration> visitedColumns = this.VisitColumnDeclarations(columns);
            Expression where = this.Visit(select.Where);
            ReadOnlyCollection<OrderClause> orderBy = this.VisitOrderBy(select.OrderBy);
            ReadOnlyCollection<Expression> groupBy = this.VisitExpressionList(select.GroupBy);
            Expression from = this.Visit(select.From);
            if (visitedColumns != select.Columns || where != select.Where || orderBy != select.OrderBy
                || groupBy != select.GroupBy || from != select.From)
            {
                return new SelectExpression(select.Type, select.Alias, visitedColumns, from, where, groupBy, orderBy, select.IsDistinct);
            }
            return select;
        }

        protected override Expression VisitJoin(JoinExpression join)
        {
            // The condition reads the columns of both sides: visit it first.
            Expression condition = this.Visit(join.Condition);
            Expression right = this.Visit(join.Right);
            Expression left = this.Visit(join.Left);
            if (left != join.Left || right != join.Right || condition != join.Condition)
            {
                return new JoinExpression(join.Type, join.Join, left, right, condition);
            }
            return join;
        }

        protected override Expression VisitProjection(ProjectionExpression projection)
        {
            // The projector reads the columns of the source: visit it first.
            Expression projector = this.Visit(projection.Projector);
            SelectExpression source = (SelectExpression)this.Visit(projection.Source);
            if (projector != projection.Projector || source != projection.Source)
            {
                return new ProjectionExpression(source, projector, projection.Aggregator);
            }
            return projection;
        }
    }
}
