using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Expression to generate is NULL in TSQL
    /// </summary>
    internal class IsNullExpression : LFBaseExpression
    {
        /// <summary>
        /// Type is always bool. Expression is the operand tested for NULL.
        /// </summary>
        public IsNullExpression(Expression expression)
            : base(ExpressionType.Constant, typeof(bool))
        {
            this.Expression = expression;
        }

        public Expression Expression { get; private set; }
    }
}
