using System;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    internal class AggregateExpression : LFBaseExpression
    {

        /// <summary>
        /// Type is the aggregate's result type. IsDistinct marks the DISTINCT form.
        /// </summary>
        public AggregateExpression(Type type, AggregateType aggType, Expression argument, bool isDistinct)
            : base(ExpressionType.Constant, type)
        {
            this.AggregateType = aggType;
            this.Argument = argument;
            this.IsDistinct = isDistinct;
        }
        public AggregateType AggregateType { get; private set; }
        public Expression Argument { get; private set; }
        public bool IsDistinct { get; private set; }
    }
}


namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// aggregate subquery expression
    /// this is used to represent an aggregate expression in a 
    /// group by while need to gather other fields and it can not 
    /// be processed by one group by query.
    /// </summary>
    internal class AggregateSubqueryExpression : LFBaseExpression
    {
        /// <summary>
        /// Type is read from aggregateAsSubquery, so a null aggregateAsSubquery throws
        /// NullReferenceException in the base call. The same aggregate is carried twice: once as
        /// used in the group select and once as a scalar subquery.
        /// </summary>
        public AggregateSubqueryExpression(string groupByAlias, Expression aggregateInGroupSelect, ScalarExpression aggregateAsSubquery)
            : base(ExpressionType.Constant, aggregateAsSubquery.Type)
        {
            this.GroupByAlias = groupByAlias;
            this.AggregateInGroupSelect = aggregateInGroupSelect;
            this.AggregateAsSubquery = aggregateAsSubquery;
        }

        public string GroupByAlias { get; private set; }
        public Expression AggregateInGroupSelect { get; private set; }
        public ScalarExpression AggregateAsSubquery { get; private set; }
    }

    

}
