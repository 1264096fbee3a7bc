using System;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// TSQL join types
    /// </summary>
    enum JoinType
    {
        CrossJoin,
        InnerJoin,
        CrossApply,
        OuterApply
    }

    /// <summary>
    /// LF LINQ join expression
    /// </summary>
    internal class JoinExpression : LFBaseExpression
    {
        /// <summary>
        /// Condition is null for CrossJoin and CrossApply, as its remark states. Left and Right are
        /// stored as given.
        /// </summary>
        public JoinExpression(Type type, JoinType joinType, Expression left, Expression right, Expression condition)
            : base(ExpressionType.Constant, type)
        {
            this.Join = joinType;
            this.Left = left;
            this.Right = right;
            this.Condition = condition;
        }
        public JoinType Join { get; private set; }
        public Expression Left { get; private set; }
        public Expression Right { get; private set; }
        /// <summary>
        /// Condition to join on
        /// </summary>
        /// <seealso cref="JoinType">CrossJoin and CrossApply do not have a condition.</seealso>
        public Expression Condition { get; private set; }
    }
}
