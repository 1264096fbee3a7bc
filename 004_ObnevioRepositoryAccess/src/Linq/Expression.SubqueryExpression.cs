using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// base class for subqueries
    /// </summary>
    internal abstract class SubqueryExpression : LFBaseExpression
    {
        /// <summary>
        /// Select may be null, because the value-list InExpression passes null.
        /// </summary>
        protected SubqueryExpression(Type type, SelectExpression select)
            : base(ExpressionType.Constant, type)
        {
            this.Select = select;
        }
        public SelectExpression Select { get; private set; }
    }

    internal class ScalarExpression : SubqueryExpression
    {
        public ScalarExpression(Type type, SelectExpression select)
            : base(type, select)
        {
        }
    }

    /// <summary>
    /// The type is always bool, as for InExpression.
    /// </summary>
    internal class ExistsExpression : SubqueryExpression
    {
        public ExistsExpression(SelectExpression select)
            : base(typeof(bool), select)
        {
        }
    }


    /// <summary>
    /// in expression will generate one of the two in TSQL clause
    /// 1. value in (value list) or
    /// 2. value in (subquery)
    /// </summary>
    internal class InExpression : SubqueryExpression
    {
        /// <summary>
        /// Constructor for generating (subquery)
        /// </summary>
        /// <param name="expression">value compare to subquery result values</param>
        /// <param name="select">subquery</param>
        public InExpression(Expression expression, SelectExpression select)
            : base(typeof(bool), select)
        {
            // Values stays null here, and Select holds the subquery.
            this.Expression = expression;
        }

        /// <summary>
        /// Constructor for generating (value list)
        /// </summary>
        /// <param name="expression">value compare to value list</param>
        /// <param name="values">a list of values</param>
        public InExpression(Expression expression, IEnumerable<Expression> values)
            : base(typeof(bool), null)
        {
            this.Expression = expression;
            // An existing ReadOnlyCollection is kept and shared. Any other sequence is copied, so
            // later changes to it don't show. A null values leaves Values null.
            this.Values = values as System.Collections.ObjectModel.ReadOnlyCollection<Expression>;
            if (this.Values == null && values != null)
            {
                this.Values = new List<Expression>(values).AsReadOnly();
            }
        }

        /// <summary>
        /// Is subquery if not values
        /// </summary>
        public Expression Expression { get; private set; }
        /// <summary>
        /// This is null when built from a subquery. Select is null when built from a value list.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<Expression> Values { get; private set; }
    }
}
