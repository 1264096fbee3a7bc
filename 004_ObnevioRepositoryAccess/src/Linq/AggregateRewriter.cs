/*
 * Rewrite gathers every aggregate subquery and groups them by the alias of their group select,
 * then walks the tree once, tracking the alias of the select being visited. On leaving a select
 * that has aggregates, it adds their columns and records in map the column that stands for each
 * one; VisitAggregateSubquery then picks the in-group form, that column, or the subquery form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Computes the aggregates over a group in the group's own select. Each aggregate becomes a
    /// column of the select whose alias it names, and the selects above read that column. An
    /// aggregate whose group select is not found stays a scalar subquery.
    /// </summary>
    internal sealed class AggregateRewriter : ExpressionVisitor
    {
        private ILookup<string, AggregateSubqueryExpression> lookup;
        private Dictionary<AggregateSubqueryExpression, Expression> map = new Dictionary<AggregateSubqueryExpression, Expression>();
        private string currentAlias;

        private AggregateRewriter(Expression expression)
        {
            // Gathering covers the whole tree before any rewrite, so each group select knows all
            // its aggregates when it is reached.
            this.lookup = AggregateGatherer.Gather(expression).ToLookup(a => a.GroupByAlias);
        }

        public static Expression Rewrite(Expression expression)
        {
            return new AggregateRewriter(expression).Visit(expression);
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            string saveAlias = this.currentAlias;
            // Restored in finally, so after a nested select the alias of the enclosing select is
            // current again.
            this.currentAlias = select.Alias;
            try
            {
                select = (SelectExpression)base.VisitSelect(select);
            }
            finally
            {
                this.currentAlias = saveAlias;
            }
            // Columns are added only after the children are rewritten, so map holds this select's
            // aggregates only from here on; one reached earlier outside the group select itself
            // falls back to the subquery form.
            if (this.lookup.Contains(select.Alias))
            {
                List<ColumnDeclaration> columns = new List<ColumnDeclaration>(select.Columns);
                foreach (AggregateSubqueryExpression ae in this.lookup[select.Alias])
                {
                    // A select with three columns and two aggregates gets agg3 and agg4.
                    string name = "agg" + columns.Count;
                    columns.Add(new ColumnDeclaration(name, ae.AggregateInGroupSelect));
                    this.map[ae] = new ColumnExpression(ae.Type, select.Alias, name);
                }
                return new SelectExpression(select.Type, select.Alias, columns, select.From, select.Where, select.GroupBy, select.OrderBy, select.IsDistinct);
            }
            return select;
        }

        protected override Expression VisitAggregateSubquery(AggregateSubqueryExpression aggregate)
        {
            Expression mapped;
            // In the group select itself the aggregate is written as it is.
            if (aggregate.GroupByAlias == this.currentAlias)
                return aggregate.AggregateInGroupSelect;
            if (this.map.TryGetValue(aggregate, out mapped))
                return mapped;
            return this.Visit(aggregate.AggregateAsSubquery);
        }

        private sealed class AggregateGatherer : ExpressionVisitor
        {
            private List<AggregateSubqueryExpression> aggregates = new List<AggregateSubqueryExpression>();

            public static List<AggregateSubqueryExpression> Gather(Expression expression)
            {
                AggregateGatherer gatherer = new AggregateGatherer();
                gatherer.Visit(expression);
                return gatherer.aggregates;
            }

            protected override Expression VisitAggregateSubquery(AggregateSubqueryExpression aggregate)
            {
                this.aggregates.Add(aggregate);
                // base visits the subquery form, so aggregates nested inside it are gathered as
                // well.
                return base.VisitAggregateSubquery(aggregate);
            }
        }
    }
}
