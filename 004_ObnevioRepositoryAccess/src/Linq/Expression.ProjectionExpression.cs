/*
 * Pairs a select with a projector expression that shapes each result row, plus an optional
 * aggregator lambda that collapses the rows into a single result.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    internal class ProjectionExpression : LFBaseExpression
    {
        public ProjectionExpression(SelectExpression source, Expression projector)
            : this(source, projector, null)
        {
        }
        /// <summary>
        /// With an aggregator the node's type is the lambda body's type; otherwise it is
        /// IEnumerable of the projector's type, so a string projector gives
        /// IEnumerable&lt;string&gt;.
        /// </summary>
        public ProjectionExpression(SelectExpression source, Expression projector, LambdaExpression aggregator)
            : base(ExpressionType.Constant, aggregator != null ? aggregator.Body.Type : typeof(IEnumerable<>).MakeGenericType(projector.Type))
        {
            this.Source = source;
            this.Projector = projector;
            this.Aggregator = aggregator;
        }

        public SelectExpression Source { get; private set; }
        public Expression Projector { get; private set; }
        public LambdaExpression Aggregator { get; private set; }
    }
}
