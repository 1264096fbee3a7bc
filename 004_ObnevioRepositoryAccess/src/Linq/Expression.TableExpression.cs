using System;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// LF LINQ expression to represent a view or table
    /// </summary>
    internal class TableExpression : LFBaseExpression
    {
        /// <summary>
        /// This names a table or view in the query under Alias. Neither string is checked here.
        /// </summary>
        public TableExpression(Type type, string alias, string name)
            : base(ExpressionType.Constant, type)
        {
            this.Alias = alias;
            this.Name = name;
        }
        public string Alias { get; private set; }
        public string Name { get; private set; }
    }
}
