/*
 * Visit is the single entry point: it sends query nodes to VisitQueryNode and the standard LINQ
 * nodes to one virtual method per node kind, and each of these visits the children through Visit
 * again and returns either the same instance or a rebuilt node. Subclasses such as
 * AggregateRewriter and ColumnProjector override only the methods they change and call base for
 * the rest. A change is judged by reference, and the list helpers return the original collection
 * when no element changed, so an untouched subtree comes back as the very same object. Node kinds
 * not handled here throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Walks an expression tree, the query nodes of this namespace included, and rebuilds a node
    /// only when one of its children changed. The query nodes all report
    /// ExpressionType.Constant, so they are told apart by class before the node type is read.
    /// </summary>
    internal abstract class ExpressionVisitor
    {
        protected virtual Expression Visit(Expression exp)
        {
            // Null comes back as null, so optional children such as Where, Conversion or the
            // Object of a static call can be passed without a check.
            if (exp == null)
                return exp;
            // Any LFBaseExpression goes to VisitQueryNode whatever its NodeType, so this test must
            // stay ahead of the switch.
            if (exp is LFBaseExpression)
                return this.VisitQueryNode(exp);
            // Each case casts to the class the LINQ library uses for that node type; a node type
            // that is not listed reaches the default and throws.
            switch (exp.NodeType)
            {
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                case ExpressionType.Not:
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.ArrayLength:
                case ExpressionType.Quote:
                case ExpressionType.TypeAs:
                case ExpressionType.UnaryPlus:
                    return this.VisitUnary((UnaryExpression)exp);
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                case ExpressionType.Divide:
                case ExpressionType.Modulo:
                case ExpressionType.Power:
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.Coalesce:
                // ArrayIndex here is the single-index form, which the library builds as a
                // BinaryExpression.
                case ExpressionType.ArrayIndex:
                case ExpressionType.RightShift:
                case ExpressionType.LeftShift:
                case ExpressionType.ExclusiveOr:
                    return this.VisitBinary((BinaryExpression)exp);
                case ExpressionType.TypeIs:
                    return this.VisitTypeIs((TypeBinaryExpression)exp);
                case ExpressionType.Conditional:
                    return this.VisitConditional((ConditionalExpression)exp);
                case ExpressionType.Constant:
                    return this.VisitConstant((ConstantExpression)exp);
                case ExpressionType.Parameter:
                    return this.VisitParameter((ParameterExpression)exp);
                case ExpressionType.MemberAccess:
                    return this.VisitMemberAccess((MemberExpression)exp);
                case ExpressionType.Call:
                    return this.VisitMethodCall((MethodCallExpression)exp);
                case ExpressionType.Lambda:
                    return this.VisitLambda((LambdaExpression)exp);
                case ExpressionType.New:
                    return this.VisitNew((NewExpression)exp);
                case ExpressionType.NewArrayInit:
                case ExpressionType.NewArrayBounds:
                    return this.VisitNewArray((NewArrayExpression)exp);
                case ExpressionType.Invoke:
                    return this.VisitInvocation((InvocationExpression)exp);
                case ExpressionType.MemberInit:
                    return this.VisitMemberInit((MemberInitExpression)exp);
                case ExpressionType.ListInit:
                    return this.VisitListInit((ListInitExpression)exp);
                default:
                    throw new NotSupportedException(string.Format("Unhandled expression type: '{0}'", exp.NodeType));
            }
        }

        /// <summary>
        /// The tests run in this order and the first class that matches wins; an LFBaseExpression
        /// of any other class throws NotSupportedException naming its class.
        /// </summary>
        private Expression VisitQueryNode(Expression exp)
        {
            if (exp is TableExpression)
                return this.VisitTable((TableExpression)exp);
            if (exp is ColumnExpression)
                return this.VisitColumn((ColumnExpression)exp);
            if (exp is SelectExpression)
                return this.VisitSelect((SelectExpression)exp);
            if (exp is JoinExpression)
                return this.VisitJoin((JoinExpression)exp);
            if (exp is AggregateExpression)
                return this.VisitAggregate((AggregateExpression)exp);
            if (exp is AggregateSubqueryExpression)
                return this.VisitAggregateSubquery((AggregateSubqueryExpression)exp);
            if (exp is SubqueryExpression)
                return this.VisitSubquery((SubqueryExpression)exp);
            if (exp is IsNullExpression)
                return this.VisitIsNull((IsNullExpression)exp);
            if (exp is ProjectionExpression)
                return this.VisitProjection((ProjectionExpression)exp);
            throw new NotSupportedException(string.Format("Unhandled expression type: '{0}'", exp.GetType().Name));
        }

        /// <summary>
        /// Leaf nodes come back unchanged; a subclass replaces one by returning another node, as
        /// ColumnProjector does for columns.
        /// </summary>
        protected virtual Expression VisitTable(TableExpression table)
        {
            return table;
        }

        protected virtual Expression VisitColumn(ColumnExpression column)
        {
            return column;
        }

        /// <summary>
        /// From is visited first, then Where, the columns, the ordering and the grouping, so a
        /// visitor that keeps state sees the source before the clauses that read it. Alias and
        /// IsDistinct are carried over.
        /// </summary>
        protected virtual Expression VisitSelect(SelectExpression select)
        {
            Expression from = this.Visit(select.From);
            Expression where = this.Visit(select.Where);
            ReadOnlyCollection<ColumnDeclaration> columns = this.VisitColumnDeclarations(select.Columns);
            ReadOnlyCollection<OrderClause> orderBy = this.VisitOrderBy(select.OrderBy);
            ReadOnlyCollection<Expression> groupBy = this.VisitExpressionList(select.GroupBy);
            // These are reference tests; they work for the three collections because the list
            // helpers below return the same instance when nothing in them changed.
            if (from != select.From || where != select.Where || columns != select.Columns
                || orderBy != select.OrderBy || groupBy != select.GroupBy)
            {
                return new SelectExpression(select.Type, select.Alias, columns, from, where, groupBy, orderBy, select.IsDistinct);
            }
            return select;
        }

        protected virtual Expression VisitJoin(JoinExpression join)
        {
            // Left, right, then the condition are visited; join.Type and join.Join are carried
            // over unchanged.
            Expression left = this.Visit(join.Left);
            Expression right = this.Visit(join.Right);
            Expression condition = this.Visit(join.Condition);
            if (left != join.Left || right != join.Right || condition != join.Condition)
            {
                return new JoinExpression(join.Type, join.Join, left, right, condition);
            }
            return join;
        }

        protected virtual Expression VisitAggregate(AggregateExpression aggregate)
        {
            Expression arg = this.Visit(aggregate.Argument);
            if (arg != aggregate.Argument)
            {
                // AggregateType and IsDistinct are carried over; only the argument is visited.
                return new AggregateExpression(aggregate.Type, aggregate.AggregateType, arg, aggregate.IsDistinct);
            }
            return aggregate;
        }

        protected virtual Expression VisitAggregateSubquery(AggregateSubqueryExpression aggregate)
        {
            // Only the subquery form is visited; AggregateInGroupSelect is carried over as it is.
            // The cast requires that whatever Visit returns for the subquery is still a
            // ScalarExpression.
            Expression subquery = this.Visit(aggregate.AggregateAsSubquery);
            if (subquery != aggregate.AggregateAsSubquery)
            {
                return new AggregateSubqueryExpression(aggregate.GroupByAlias, aggregate.AggregateInGroupSelect, (ScalarExpression)subquery);
            }
            return aggregate;
        }

        protected virtual Expression VisitSubquery(SubqueryExpression subquery)
        {
            // Scalar, exists and in subqueries are handled; a SubqueryExpression of any other
            // class fails the cast to InExpression below.
            ScalarExpression scalar = subquery as ScalarExpression;
            if (scalar != null)
            {
                // Visit on a select must return a SelectExpression, as this cast requires; the
                // same holds for the other select casts in this class.
                SelectExpression select = (SelectExpression)this.Visit(scalar.Select);
                return select != scalar.Select ? new ScalarExpression(scalar.Type, select) : scalar;
            }
            ExistsExpression exists = subquery as ExistsExpression;
            if (exists != null)
            {
                SelectExpression select = (SelectExpression)this.Visit(exists.Select);
                return select != exists.Select ? new ExistsExpression(select) : exists;
            }
            InExpression inExp = (InExpression)subquery;
            Expression expr = this.Visit(inExp.Expression);
            // An InExpression holds either a select or a list of values; a null Select means the
            // value list is used.
            if (inExp.Select != null)
            {
                SelectExpression select = (SelectExpression)this.Visit(inExp.Select);
                return expr != inExp.Expression || select != inExp.Select ? new InExpression(expr, select) : inExp;
            }
            ReadOnlyCollection<Expression> values = this.VisitExpressionList(inExp.Values);
            return expr != inExp.Expression || values != inExp.Values ? new InExpression(expr, values) : inExp;
        }

        protected virtual Expression VisitIsNull(IsNullExpression isnull)
        {
            Expression expr = this.Visit(isnull.Expression);
            return expr != isnull.Expression ? new IsNullExpression(expr) : isnull;
        }

        protected virtual Expression VisitProjection(ProjectionExpression projection)
        {
            // Source and projector are visited in that order; the Aggregator is carried over
            // without being visited.
            SelectExpression source = (SelectExpression)this.Visit(projection.Source);
            Expression projector = this.Visit(projection.Projector);
            if (source != projection.Source || projector != projection.Projector)
            {
                return new ProjectionExpression(source, projector, projection.Aggregator);
            }
            return projection;
        }

        /// <summary>
        /// Copies lazily: with four columns where only the third changes, alternate starts with the
        /// first two originals, then gets the new third and a fresh declaration for the fourth.
        /// With no change the original collection is returned, so the caller's reference test stays
        /// false. Column names are kept as they were.
        /// </summary>
        protected ReadOnlyCollection<ColumnDeclaration> VisitColumnDeclarations(ReadOnlyCollection<ColumnDeclaration> columns)
        {
            List<ColumnDeclaration> alternate = null;
            for (int i = 0, n = columns.Count; i < n; i++)
            {
                ColumnDeclaration column = columns[i];
                Expression e = this.Visit(column.Expression);
                if (alternate == null && e != column.Expression)
                {
                    alternate = new List<ColumnDeclaration>(columns.Take(i));
                }
                if (alternate != null)
                {
                    alternate.Add(new ColumnDeclaration(column.Name, e));
                }
            }
            return alternate != null ? alternate.AsReadOnly() : columns;
        }

        /// <summary>
        /// A null list, meaning no ordering, stays null; each clause keeps its OrderType and only
        /// its expression is visited.
        /// </summary>
        protected ReadOnlyCollection<OrderClause> VisitOrderBy(ReadOnlyCollection<OrderClause> orderBy)
        {
            if (orderBy == null)
                return null;
            List<OrderClause> alternate = null;
            for (int i = 0, n = orderBy.Count; i < n; i++)
            {
                OrderClause clause = orderBy[i];
                Expression e = this.Visit(clause.Expression);
                if (alternate == null && e != clause.Expression)
                {
                    alternate = new List<OrderClause>(orderBy.Take(i));
                }
                if (alternate != null)
                {
                    alternate.Add(new OrderClause(clause.OrderType, e));
                }
            }
            return alternate != null ? alternate.AsReadOnly() : orderBy;
        }

        protected virtual Expression VisitUnary(UnaryExpression u)
        {
            Expression operand = this.Visit(u.Operand);
            if (operand != u.Operand)
            {
                // u.Type and u.Method are passed on, so a conversion keeps its target type and a
                // user-defined operator keeps its method.
                return Expression.MakeUnary(u.NodeType, operand, u.Type, u.Method);
            }
            return u;
        }

        protected virtual Expression VisitBinary(BinaryExpression b)
        {
            Expression left = this.Visit(b.Left);
            Expression right = this.Visit(b.Right);
            // Conversion is null for most binary nodes, and Visit returns null for it.
            Expression conversion = this.Visit(b.Conversion);
            if (left != b.Left || right != b.Right || conversion != b.Conversion)
            {
                // The MakeBinary call below has no place for a conversion lambda, so a coalesce
                // that has one is built with Coalesce to keep it.
                if (b.NodeType == ExpressionType.Coalesce && b.Conversion != null)
                    return Expression.Coalesce(left, right, conversion as LambdaExpression);
                // IsLiftedToNull and Method keep the lifting of nullable operands and any
                // user-defined operator.
                return Expression.MakeBinary(b.NodeType, left, right, b.IsLiftedToNull, b.Method);
            }
            return b;
        }

        protected virtual Expression VisitTypeIs(TypeBinaryExpression b)
        {
            Expression expr = this.Visit(b.Expression);
            // The tested type, TypeOperand, is carried over; only the operand is visited.
            return expr != b.Expression ? Expression.TypeIs(expr, b.TypeOperand) : b;
        }

        protected virtual Expression VisitConstant(ConstantExpression c)
        {
            return c;
        }

        protected virtual Expression VisitConditional(ConditionalExpression c)
        {
            Expression test = this.Visit(c.Test);
            Expression ifTrue = this.Visit(c.IfTrue);
            Expression ifFalse = this.Visit(c.IfFalse);
            if (test != c.Test || ifTrue != c.IfTrue || ifFalse != c.IfFalse)
            {
                // Expression.Condition takes its type from the branches and requires them to share
                // one, so a visitor that changes the type of only one branch makes it throw.
                return Expression.Condition(test, ifTrue, ifFalse);
            }
            return c;
        }

        protected virtual Expression VisitParameter(ParameterExpression p)
        {
            return p;
        }

        protected virtual Expression VisitMemberAccess(MemberExpression m)
        {
            // m.Expression is null for a static member; Visit returns null and the node is kept.
            Expression exp = this.Visit(m.Expression);
            return exp != m.Expression ? Expression.MakeMemberAccess(exp, m.Member) : m;
        }

        protected virtual Expression VisitMethodCall(MethodCallExpression m)
        {
            // m.Object is null for a static method, and the same null result keeps the node.
            Expression obj = this.Visit(m.Object);
            IEnumerable<Expression> args = this.VisitExpressionList(m.Arguments);
            // args is compared by reference with m.Arguments, which works because
            // VisitExpressionList returns that same collection when nothing changed.
            if (obj != m.Object || args != m.Arguments)
            {
                return Expression.Call(obj, m.Method, args);
            }
            return m;
        }

        /// <summary>
        /// Same lazy copy as VisitColumnDeclarations: the list is built only at the first changed
        /// element and seeded with the unchanged ones before it. A null list is returned as null.
        /// </summary>
        protected ReadOnlyCollection<Expression> VisitExpressionList(ReadOnlyCollection<Expression> original)
        {
            if (original == null)
                return null;
            List<Expression> list = null;
            for (int i = 0, n = original.Count; i < n; i++)
            {
                Expression p = this.Visit(original[i]);
                if (list == null && p != original[i])
                {
                    list = new List<Expression>(original.Take(i));
                }
                if (list != null)
                {
                    list.Add(p);
                }
            }
            return list != null ? list.AsReadOnly() : original;
        }

        /// <summary>
        /// Each binding kind visits what it holds: an assigned expression, nested bindings through
        /// VisitBindingList, or the initializer arguments of a collection member; each keeps its
        /// Member.
        /// </summary>
        protected virtual MemberBinding VisitBinding(MemberBinding binding)
        {
            switch (binding.BindingType)
            {
                case MemberBindingType.Assignment:
                    MemberAssignment assignment = (MemberAssignment)binding;
                    Expression e = this.Visit(assignment.Expression);
                    return e != assignment.Expression ? Expression.Bind(assignment.Member, e) : assignment;
                case MemberBindingType.MemberBinding:
                    MemberMemberBinding member = (MemberMemberBinding)binding;
                    IEnumerable<MemberBinding> bindings = this.VisitBindingList(member.Bindings);
                    return bindings != member.Bindings ? Expression.MemberBind(member.Member, bindings) : member;
                case MemberBindingType.ListBinding:
                    MemberListBinding list = (MemberListBinding)binding;
                    IEnumerable<ElementInit> initializers = this.VisitElementInitializerList(list.Initializers);
                    return initializers != list.Initializers ? Expression.ListBind(list.Member, initializers) : list;
                // A binding kind not listed throws NotSupportedException, as unknown nodes do in
                // Visit.
                default:
                    throw new NotSupportedException(string.Format("Unhandled binding type '{0}'", binding.BindingType));
            }
        }

        /// <summary>
        /// Returns the original collection when no binding changed, which VisitMemberInit and the
        /// MemberMemberBinding case rely on for their reference tests.
        /// </summary>
        protected IEnumerable<MemberBinding> VisitBindingList(ReadOnlyCollection<MemberBinding> original)
        {
            List<MemberBinding> list = null;
            for (int i = 0, n = original.Count; i < n; i++)
            {
                MemberBinding b = this.VisitBinding(original[i]);
                if (list == null && b != original[i])
                {
                    list = new List<MemberBinding>(original.Take(i));
                }
                if (list != null)
                {
                    list.Add(b);
                }
            }
            return (IEnumerable<MemberBinding>)list ?? original;
        }

        protected IEnumerable<ElementInit> VisitElementInitializerList(ReadOnlyCollection<ElementInit> original)
        {
            List<ElementInit> list = null;
            for (int i = 0, n = original.Count; i < n; i++)
            {
                ReadOnlyCollection<Expression> args = this.VisitExpressionList(original[i].Arguments);
                // An initializer is rebuilt with its own AddMethod only when its arguments
                // changed, so an unchanged one stays the same object and the list is not copied.
                ElementInit init = args != original[i].Arguments ? Expression.ElementInit(original[i].AddMethod, args) : original[i];
                if (list == null && init != original[i])
                {
                    list = new List<ElementInit>(original.Take(i));
                }
                if (list != null)
                {
                    list.Add(init);
                }
            }
            return (IEnumerable<ElementInit>)list ?? original;
        }

        protected virtual Expression VisitLambda(LambdaExpression lambda)
        {
            // Only the body is visited; the parameters are kept, so a rewritten body must go on
            // using these same ParameterExpression objects. lambda.Type keeps the delegate type.
            Expression body = this.Visit(lambda.Body);
            return body != lambda.Body ? Expression.Lambda(lambda.Type, body, lambda.Parameters) : lambda;
        }

        protected virtual NewExpression VisitNew(NewExpression nex)
        {
            IEnumerable<Expression> args = this.VisitExpressionList(nex.Arguments);
            if (args != nex.Arguments)
            {
                // Members are passed on when present, as for anonymous types, so later code can
                // still map each constructor argument to its member.
                return nex.Members != null ? Expression.New(nex.Constructor, args, nex.Members) : Expression.New(nex.Constructor, args);
            }
            return nex;
        }

        protected virtual Expression VisitMemberInit(MemberInitExpression init)
        {
            // VisitNew is typed to return a NewExpression because MemberInit and ListInit both
            // need one.
            NewExpression n = this.VisitNew(init.NewExpression);
            IEnumerable<MemberBinding> bindings = this.VisitBindingList(init.Bindings);
            if (n != init.NewExpression || bindings != init.Bindings)
            {
                return Expression.MemberInit(n, bindings);
            }
            return init;
        }

        protected virtual Expression VisitListInit(ListInitExpression init)
        {
            NewExpression n = this.VisitNew(init.NewExpression);
            IEnumerable<ElementInit> initializers = this.VisitElementInitializerList(init.Initializers);
            if (n != init.NewExpression || initializers != init.Initializers)
            {
                return Expression.ListInit(n, initializers);
            }
            return init;
        }

        protected virtual Expression VisitNewArray(NewArrayExpression na)
        {
            IEnumerable<Expression> exprs = this.VisitExpressionList(na.Expressions);
            if (exprs != na.Expressions)
            {
                // The element type comes from the array type; for NewArrayBounds the visited
                // expressions are the lengths of the dimensions.
                if (na.NodeType == ExpressionType.NewArrayInit)
                    return Expression.NewArrayInit(na.Type.GetElementType(), exprs);
                return Expression.NewArrayBounds(na.Type.GetElementType(), exprs);
            }
            return na;
        }

        protected virtual Expression VisitInvocation(InvocationExpression iv)
        {
            // The arguments are visited before the invoked expression, the reverse of their order
            // in source, so a visitor with state sees them in that order.
            IEnumerable<Expression> args = this.VisitExpressionList(iv.Arguments);
            Expression expr = this.Visit(iv.Expression);
            if (args != iv.Arguments || expr != iv.Expression)
            {
                return Expression.Invoke(expr, args);
            }
            return iv;
        }
    }
}
