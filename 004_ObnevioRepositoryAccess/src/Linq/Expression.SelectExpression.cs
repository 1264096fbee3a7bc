/*
 * Describes a SELECT query as a fixed tree node under an alias: output columns, a source, a
 * filter, grouping, ordering and a distinct flag. Collection arguments are stored as read-only
 * collections, and the shorter constructors chain to the full one with default values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// One ORDER BY term: the expression to sort on and its direction, given as an OrderType.
    /// </summary>
    internal sealed class OrderClause
    {
        public OrderClause(OrderType orderType, Expression expression)
        {
            this.OrderType = orderType;
            this.Expression = expression;
        }

        public OrderType OrderType { get; private set; }
        public Expression Expression { get; private set; }
    }

    /// <summary>
    /// LF linq select expression
    /// </summary>
    internal class SelectExpression : LFBaseExpression
    {
        public SelectExpression(Type type, string alias, IEnumerable<ColumnDeclaration> columns,
            Expression from, Expression where, IEnumerable<Expression> groupBy, IEnumerable<OrderClause> orderBy, bool isDistinct)
            : base(ExpressionType.Constant, type)
        {
            this.Alias = alias;
            // An argument that already is a ReadOnlyCollection is kept without copying; anything
            // else is copied into a new list. Columns must not be null, since copying null throws.
            this.Columns = columns as System.Collections.ObjectModel.ReadOnlyCollection<ColumnDeclaration>;
            if (this.Columns == null)
            {
                this.Columns = new List<ColumnDeclaration>(columns).AsReadOnly();
            }
            this.GroupBy = groupBy as System.Collections.ObjectModel.ReadOnlyCollection<Expression>;
            // Unlike Columns, GroupBy and OrderBy stay null when null is passed, so readers must
            // check for null, not only for empty.
            if (this.GroupBy == null && groupBy != null)
            {
                this.GroupBy = new List<Expression>(groupBy).AsReadOnly();
            }
            this.OrderBy = orderBy as System.Collections.ObjectModel.ReadOnlyCollection<OrderClause>;
            if (this.OrderBy == null && orderBy != null)
            {
                this.OrderBy = new List<OrderClause>(orderBy).AsReadOnly();
            }
            this.From = from;
            this.Where = where;
            this.IsDistinct = isDistinct;
        }

        /// <summary>
        /// Same as the full constructor with IsDistinct set to false.
        /// </summary>
        public SelectExpression(Type type, string alias, IEnumerable<ColumnDeclaration> columns,
            Expression from, Expression where, IEnumerable<Expression> groupBy, IEnumerable<OrderClause> orderBy)
            : this(type, alias, columns, from, where, groupBy, orderBy, false)
        {
        }

        /// <summary>
        /// No grouping or ordering: GroupBy and OrderBy stay null, and IsDistinct is false.
        /// </summary>
        public SelectExpression(Type type, string alias, IEnumerable<ColumnDeclaration> columns, Expression from, Expression where)
            : this(type, alias, columns, from, where, null, null)
        {
        }

        public string Alias { get; private set; }
        public bool IsDistinct { get; private set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<ColumnDeclaration> Columns { get; private set; }
        public Expression From { get; private set; }
        public Expression Where { get; private set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<Expression> GroupBy { get; private set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<OrderClause> OrderBy { get; private set; }
    }
}
