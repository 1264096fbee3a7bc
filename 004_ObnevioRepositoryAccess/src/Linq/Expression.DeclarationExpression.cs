/*
 * Pairs an output column name with the expression that computes it; SelectExpression keeps a
 * read-only list of these as its columns.
 */
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    internal sealed class ColumnDeclaration
    {
        public ColumnDeclaration(string name, Expression expression)
        {
            this.Name = name;
            this.Expression = expression;
        }

        public string Name { get; private set; }
        public Expression Expression { get; private set; }
    }
}
