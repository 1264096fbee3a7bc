using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Moves what the server computes out of an expression into the column list of a new select:
    /// the columns of the given aliases, the subqueries, and the nodes named as candidates. The
    /// expression that is returned reads them back as columns of the new alias; the rest of it
    /// stays to be run on the client.
    /// </summary>
    internal sealed class ColumnProjector : ExpressionVisitor
    {
        private Dictionary<object, ColumnExpression> map = new Dictionary<object, ColumnExpression>();
        private List<ColumnDeclaration> columns = new List<ColumnDeclaration>();
        private HashSet<string> columnNames = new HashSet<string>();
        private ICollection<Expression> candidates;
        private string newAlias;
        private string[] existingAliases;
        /// <summary>
        /// Above 0 inside a select or a nested projection, where only the columns of the given
        /// aliases are outer references to move.
        /// </summary>
        private int depth;

        private ColumnProjector(string newAlias, string[] existingAliases, ICollection<Expression> candidates)
        {
            this.newAlias = newAlias;
            this.existingAliases = existingAliases;
            this.candidates = candidates;
        }

        public static ProjectedColumns ProjectColumns(Expression expression, string newAlias, params string[] existingAliases)
        {
            return ProjectColumns(expression, newAlias, new Expression[0], existingAliases);
        }

        /// <summary>
        /// The candidates are moved whole (by reference), as the parts of a GROUP BY key are.
        /// </summary>
        public static ProjectedColumns ProjectColumns(Expression expression, string newAlias, ICollection<Expression> candidates, params string[] existingAliases)
        {
            ColumnProjector projector = new ColumnProjector(newAlias, existingAliases, candidates);
            Expression expr = projector.Visit(expression);
            return new ProjectedColumns(expr, projector.columns.AsReadOnly());
        }

        protected override Expression Visit(Expression exp)
        {
            if (exp == null)
                return null;
            if (!(exp is ColumnExpression) && this.candidates.Contains(exp)
                || this.depth == 0 && (exp is SubqueryExpression || exp is AggregateSubqueryExpression))
            {
                return this.AddColumn(exp, exp, "c");
            }
            return base.Visit(exp);
        }

        protected override Expression VisitColumn(ColumnExpression column)
        {
            if (Array.IndexOf(this.existingAliases, column.Alias) < 0)
                return column;
            return this.AddColumn(column.Alias + "." + column.Name, column, column.Name);
        }

        protected override Expression VisitSelect(SelectExpression select)
        {
            this.depth++;
            try
            {
                return base.VisitSelect(select);
            }
            finally
            {
                this.depth--;
            }
        }

        protected override Expression VisitProjection(ProjectionExpression projection)
        {
            this.depth++;
            try
            {
                return base.VisitProjection(projection);
            }
            finally
            {
                this.depth--;
            }
        }

        private Expression AddColumn(object key, Expression exp, string baseName)
        {
            ColumnExpression mapped;
            if (!this.map.TryGetValue(key, out mapped))
            {
                string name = baseName;
                for (int i = 0; !this.columnNames.Add(name); i++)
                {
                    name = baseName + i;
                }
                this.columns.Add(new ColumnDeclaration(name, exp));
                mapped = new ColumnExpression(exp.Type, this.newAlias, name);
                this.map.Add(key, mapped);
            }
            return mapped;
        }
    }
}
