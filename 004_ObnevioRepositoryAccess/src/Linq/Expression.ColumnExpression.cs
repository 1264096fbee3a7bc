/*
 * Holds a column reference in a translated query: the alias of its source and the column name,
 * with the given type reported as Type and NodeType always Constant.
 */
using System;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    internal class ColumnExpression : LFBaseExpression
    {
        public ColumnExpression(Type type, string alias, string name)
            : base(ExpressionType.Constant, type)
        {
            this.Alias = alias;
            this.Name = name;
        }
        public string Alias { get; private set; }
        public string Name { get; private set; }
    }
}
