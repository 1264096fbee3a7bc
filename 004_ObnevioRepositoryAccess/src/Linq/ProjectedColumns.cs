/*
 * Pairs a projector expression with a read-only list of column declarations; both are set once in
 * the constructor and have no public setter.
 */
using System.Linq.Expressions;
using System.Collections.ObjectModel;

namespace Obnevio.RepositoryAccess.Linq
{
    sealed class ProjectedColumns
    {
        public ProjectedColumns(Expression projector, ReadOnlyCollection<ColumnDeclaration> columns)
        {
            this.Projector = projector;
            this.Columns = columns;
        }

        public Expression Projector { get; private set; }

        public ReadOnlyCollection<ColumnDeclaration> Columns { get; private set; }
    }
}
