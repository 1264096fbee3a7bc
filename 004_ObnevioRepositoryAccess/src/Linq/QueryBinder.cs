/*
 * The query tree is bound by a single visit from its root. VisitMethodCall sends each Queryable or
 * Enumerable call to a Bind method, and that method turns its source into a ProjectionExpression
 * through VisitSequence. It then maps each lambda parameter to that source's projector in map and
 * visits the lambda body, so parameter and member accesses resolve to column expressions of the
 * source select. The result is a new select over the source under a fresh alias. ThenBy clauses
 * wait in thenBys until the OrderBy below them. Group element subqueries wait in groupByMap until
 * an aggregate over them is bound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Turns the Queryable and Enumerable calls of a query into projections over selects. A table
    /// comes from the Table and Column attributes of its row class. Each operator puts a new select
    /// over the one before; the rewriters flatten them afterwards.
    /// </summary>
    internal sealed class QueryBinder : ExpressionVisitor
    {
        /// <summary>
        /// Compared in IsTable, so only queryables of this same provider become tables.
        /// </summary>
        private QueryProvider provider;
        /// <summary>
        /// Compared by reference in VisitMethodCall; only the outermost call is bound as a one-row
        /// result or as a plain projection the provider reads directly.
        /// </summary>
        private Expression root;
        /// <summary>
        /// What each lambda parameter stands for: the projector of the sequence it ranges over.
        /// </summary>
        private Dictionary<ParameterExpression, Expression> map = new Dictionary<ParameterExpression, Expression>();
        /// <summary>
        /// The element subqueries of the groups, so that an aggregate over a group can be computed
        /// in the group's own select.
        /// </summary>
        private Dictionary<Expression, GroupByInfo> groupByMap = new Dictionary<Expression, GroupByInfo>();
        /// <summary>
        /// ThenBy calls are met before their OrderBy, outermost first; the OrderBy takes them.
        /// </summary>
        private List<OrderClause> thenBys;
        /// <summary>
        /// Grows by one per alias, so aliases t0, t1, t2 and so on are unique within one Bind call.
        /// </summary>
        private int aliasCount;

        private QueryBinder(QueryProvider provider, Expression root)
        {
            this.provider = provider;
            this.root = root;
        }

        public static Expression Bind(QueryProvider provider, Expression expression)
        {
            return new QueryBinder(provider, expression).Visit(expression);
        }

        private string GetNextAlias()
        {
            return "t" + (this.aliasCount++);
        }

        /// <summary>
        /// Queryable methods pass their lambdas wrapped in Quote nodes, while Enumerable methods
        /// pass them bare; both come out as the lambda. Anything else gives null.
        /// </summary>
        private static LambdaExpression GetLambda(Expression e)
        {
            while (e.NodeType == ExpressionType.Quote)
            {
                e = ((UnaryExpression)e).Operand;
            }
            return e as LambdaExpression;
        }

        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            bool isRoot = m == this.root;
            if (m.Method.DeclaringType == typeof(Queryable) || m.Method.DeclaringType == typeof(Enumerable))
            {
                int count = m.Arguments.Count;
                switch (m.Method.Name)
                {
                    case "Where":
                        // Unlike the other cases, Where gets its source already bound, because
                        // BindWhere also serves Count, Any and First with a predicate.
                        return this.BindWhere(this.VisitSequence(m.Arguments[0]), GetLambda(m.Arguments[1]));
                    case "Select":
                        return this.BindSelect(m.Arguments[0], GetLambda(m.Arguments[1]));
                    case "SelectMany":
                        // The three-argument overload adds a result selector that takes both the
                        // outer row and the collection element.
                        return this.BindSelectMany(m.Arguments[0], GetLambda(m.Arguments[1]), count == 3 ? GetLambda(m.Arguments[2]) : null);
                    case "Join":
                        return this.BindJoin(m.Arguments[0], m.Arguments[1], GetLambda(m.Arguments[2]), GetLambda(m.Arguments[3]), GetLambda(m.Arguments[4]));
                    case "OrderBy":
                        return this.BindOrderBy(m.Arguments[0], GetLambda(m.Arguments[1]), OrderType.Ascending);
                    case "OrderByDescending":
                        return this.BindOrderBy(m.Arguments[0], GetLambda(m.Arguments[1]), OrderType.Descending);
                    case "ThenBy":
                        return this.BindThenBy(m.Arguments[0], GetLambda(m.Arguments[1]), OrderType.Ascending);
                    case "ThenByDescending":
                        return this.BindThenBy(m.Arguments[0], GetLambda(m.Arguments[1]), OrderType.Descending);
                    case "GroupBy":
                        // Two arguments mean a key selector only. Four arguments mean key, element
                        // and result selectors.
                        if (count == 2)
                            return this.BindGroupBy(m.Arguments[0], GetLambda(m.Arguments[1]), null, null);
                        if (count == 3)
                        {
                            // The third argument is an element selector (one parameter) or a
                            // result selector (key and elements).
                            LambdaExpression third = GetLambda(m.Arguments[2]);
                            if (third.Parameters.Count == 1)
                                return this.BindGroupBy(m.Arguments[0], GetLambda(m.Arguments[1]), third, null);
                            return this.BindGroupBy(m.Arguments[0], GetLambda(m.Arguments[1]), null, third);
                        }
                        return this.BindGroupBy(m.Arguments[0], GetLambda(m.Arguments[1]), GetLambda(m.Arguments[2]), GetLambda(m.Arguments[3]));
                    case "Distinct":
                        return this.BindDistinct(m.Arguments[0]);
                    case "Count":
                    case "LongCount":
                    case "Min":
                    case "Max":
                    case "Sum":
                    case "Average":
                        // Two arguments carry a selector, or for Count and LongCount a predicate.
                        return this.BindAggregate(m.Arguments[0], m.Method, count == 2 ? GetLambda(m.Arguments[1]) : null, isRoot);
                    case "First":
                    case "FirstOrDefault":
                    case "Single":
                    case "SingleOrDefault":
                        // The provider reads the first row of the sequence.
                        if (isRoot)
                        {
                            ProjectionExpression projection = this.VisitSequence(m.Arguments[0]);
                            return count == 2 ? this.BindWhere(projection, GetLambda(m.Arguments[1])) : projection;
                        }
                        // Inside a query these operators fall through to base.VisitMethodCall,
                        // which binds their arguments and keeps the call.
                        break;
                    case "Any":
                        return this.BindAny(m.Arguments[0], count == 2 ? GetLambda(m.Arguments[1]) : null, isRoot);
                    case "Contains":
                        if (count == 2)
                            return this.BindContains(m.Arguments[0], m.Arguments[1]);
                        break;
                }
            }
            else if (m.Method.Name == "Contains" && m.Arguments.Count == 1 && m.Object is ConstantExpression
                && ((ConstantExpression)m.Object).Value is IEnumerable)
            {
                // list.Contains(column) on a local list
                return this.BindContains(m.Object, m.Arguments[0]);
            }
            // Calls not handled above keep their method and get visited arguments and object.
            return base.VisitMethodCall(m);
        }

        /// <summary>
        /// Example: the source select is t1 over table t0. The predicate is bound against t1's
        /// columns and becomes the WHERE of a new select t2, whose columns re-express the same
        /// projector over t1.
        /// </summary>
        private ProjectionExpression BindWhere(ProjectionExpression projection, LambdaExpression predicate)
        {
            // Entries in map are overwritten, not removed, so a parameter stays mapped to the last
            // projection it was bound to.
            this.map[predicate.Parameters[0]] = projection.Projector;
            Expression where = this.Visit(predicate.Body);
            string alias = this.GetNextAlias();
            ProjectedColumns pc = ColumnProjector.ProjectColumns(projection.Projector, alias, projection.Source.Alias);
            return new ProjectionExpression(
                new SelectExpression(TypeSystem.GetSequenceType(pc.Projector.Type), alias, pc.Columns, projection.Source, where),
                pc.Projector);
        }

        private Expression BindSelect(Expression source, LambdaExpression selector)
        {
            ProjectionExpression projection = this.VisitSequence(source);
            this.map[selector.Parameters[0]] = projection.Projector;
            // The selector body becomes the new projector, so the new select's columns are
            // whatever the body reads from the source.
            Expression expression = this.Visit(selector.Body);
            string alias = this.GetNextAlias();
            ProjectedColumns pc = ColumnProjector.ProjectColumns(expression, alias, projection.Source.Alias);
            return new ProjectionExpression(
                new SelectExpression(TypeSystem.GetSequenceType(pc.Projector.Type), alias, pc.Columns, projection.Source, null),
                pc.Projector);
        }

        /// <summary>
        /// A collection that does not depend on the outer row is a cross join; one that does is a
        /// cross apply.
        /// </summary>
        private Expression BindSelectMany(Expression source, LambdaExpression collectionSelector, LambdaExpression resultSelector)
        {
            ProjectionExpression projection = this.VisitSequence(source);
            this.map[collectionSelector.Parameters[0]] = projection.Projector;
            ProjectionExpression collectionProjection = this.VisitSequence(collectionSelector.Body);
            // Only a bare table constant counts as independent. Any other collection, even one
            // that ignores the outer row, is bound as a cross apply.
            JoinType joinType = IsTable(collectionSelector.Body) ? JoinType.CrossJoin : JoinType.CrossApply;
            // Without a result selector the rows of the result are the collection's elements.
            Expression resultExpr = collectionProjection.Projector;
            if (resultSelector != null)
            {
                this.map[resultSelector.Parameters[0]] = projection.Projector;
                this.map[resultSelector.Parameters[1]] = collectionProjection.Projector;
                resultExpr = this.Visit(resultSelector.Body);
            }
            return this.BindJoinResult(joinType, projection, collectionProjection, null, resultExpr);
        }

        private Expression BindJoin(Expression outerSource, Expression innerSource, LambdaExpression outerKey, LambdaExpression innerKey, LambdaExpression resultSelector)
        {
            ProjectionExpression outerProjection = this.VisitSequence(outerSource);
            ProjectionExpression innerProjection = this.VisitSequence(innerSource);
            this.map[outerKey.Parameters[0]] = outerProjection.Projector;
            Expression outerKeyExpr = this.Visit(outerKey.Body);
            this.map[innerKey.Parameters[0]] = innerProjection.Projector;
            Expression innerKeyExpr = this.Visit(innerKey.Body);
            this.map[resultSelector.Parameters[0]] = outerProjection.Projector;
            this.map[resultSelector.Parameters[1]] = innerProjection.Projector;
            Expression resultExpr = this.Visit(resultSelector.Body);
            // Composite keys are split and compared part by part. nullsEqual is false, so rows
            // whose key parts are NULL on both sides do not match.
            Expression condition = BuildPredicateWithNullsEqual(KeyParts(outerKeyExpr), KeyParts(innerKeyExpr), false);
            return this.BindJoinResult(JoinType.InnerJoin, outerProjection, innerProjection, condition, resultExpr);
        }

        private Expression BindJoinResult(JoinType joinType, ProjectionExpression left, ProjectionExpression right, Expression condition, Expression resultExpr)
        {
            Type resultType = TypeSystem.GetSequenceType(resultExpr.Type);
            JoinExpression join = new JoinExpression(resultType, joinType, left.Source, right.Source, condition);
            string alias = this.GetNextAlias();
            // The result expression may read columns of either side, so both source aliases are
            // passed.
            ProjectedColumns pc = ColumnProjector.ProjectColumns(resultExpr, alias, left.Source.Alias, right.Source.Alias);
            return new ProjectionExpression(new SelectExpression(resultType, alias, pc.Columns, join, null), pc.Projector);
        }

        private Expression BindOrderBy(Expression source, LambdaExpression orderSelector, OrderType orderType)
        {
            // Takes the ThenBys gathered above this call and clears the list, so ThenBys met while
            // visiting the source belong to the OrderBy below them.
            List<OrderClause> myThenBys = this.thenBys;
            this.thenBys = null;
            ProjectionExpression projection = this.VisitSequence(source);
            this.map[orderSelector.Parameters[0]] = projection.Projector;
            List<OrderClause> orderings = new List<OrderClause>();
            orderings.Add(new OrderClause(orderType, this.Visit(orderSelector.Body)));
            if (myThenBys != null)
            {
                // ThenBys arrive outermost first, so the list is walked backwards. Example:
                // OrderBy(a).ThenBy(b).ThenBy(c) gathers [c, b], and the orderings come out as a,
                // b, c.
                for (int i = myThenBys.Count - 1; i >= 0; i--)
                {
                    // The ThenBy lambda was stored unbound in the clause and is bound now, against
                    // this source.
                    LambdaExpression lambda = (LambdaExpression)myThenBys[i].Expression;
                    this.map[lambda.Parameters[0]] = projection.Projector;
                    orderings.Add(new OrderClause(myThenBys[i].OrderType, this.Visit(lambda.Body)));
                }
            }
            string alias = this.GetNextAlias();
            ProjectedColumns pc = ColumnProjector.ProjectColumns(projection.Projector, alias, projection.Source.Alias);
            return new ProjectionExpression(
                new SelectExpression(TypeSystem.GetSequenceType(pc.Projector.Type), alias, pc.Columns, projection.Source, null, null, orderings),
                pc.Projector);
        }

        private Expression BindThenBy(Expression source, LambdaExpression orderSelector, OrderType orderType)
        {
            if (this.thenBys == null)
            {
                this.thenBys = new List<OrderClause>();
            }
            // The source is not bound yet, so the lambda is kept as it is until BindOrderBy can
            // map its parameter.
            this.thenBys.Add(new OrderClause(orderType, orderSelector));
            // The result is whatever the OrderBy below gives; ThenBy adds no select of its own.
            return this.Visit(source);
        }

        /// <summary>
        /// The group select groups the source by the key. Its elements are a second binding of the
        /// source, tied to the key of the group, which the aggregates over the group fall back on.
        /// </summary>
        private Expression BindGroupBy(Expression source, LambdaExpression keySelector, LambdaExpression elementSelector, LambdaExpression resultSelector)
        {
            ProjectionExpression projection = this.VisitSequence(source);
            this.map[keySelector.Parameters[0]] = projection.Projector;
            Expression keyExpr = this.Visit(keySelector.Body);
            Expression elemExpr = projection.Projector;
            if (elementSelector != null)
            {
                this.map[elementSelector.Parameters[0]] = projection.Projector;
                elemExpr = this.Visit(elementSelector.Body);
            }
            // These parts become the GROUP BY list and the right-hand side of the element
            // correlation.
            List<Expression> groupExprs = KeyParts(keyExpr);

            // The source is bound a second time, with new aliases, so the element subquery has
            // rows of its own apart from the grouped select.
            ProjectionExpression subqueryBasis = this.VisitSequence(source);
            this.map[keySelector.Parameters[0]] = subqueryBasis.Projector;
            Expression subqueryKey = this.Visit(keySelector.Body);
            // nullsEqual is true, so a group whose key is NULL still finds its rows in the element
            // subquery.
            Expression correlation = BuildPredicateWithNullsEqual(KeyParts(subqueryKey), groupExprs, true);
            Expression subqueryElemExpr = subqueryBasis.Projector;
            if (elementSelector != null)
            {
                this.map[elementSelector.Parameters[0]] = subqueryBasis.Projector;
                subqueryElemExpr = this.Visit(elementSelector.Body);
            }
            string elementAlias = this.GetNextAlias();
            ProjectedColumns elementPC = ColumnProjector.ProjectColumns(subqueryElemExpr, elementAlias, subqueryBasis.Source.Alias);
            ProjectionExpression elementSubquery = new ProjectionExpression(
                new SelectExpression(TypeSystem.GetSequenceType(subqueryElemExpr.Type), elementAlias, elementPC.Columns, subqueryBasis.Source, correlation),
                elementPC.Projector);

            // The group select's alias is taken before the result is projected, so GroupByInfo can
            // name it for aggregates over this group.
            string alias = this.GetNextAlias();
            GroupByInfo info = new GroupByInfo(alias, elemExpr);
            // The key is this exact node, which is what a later VisitSequence over the group's
            // elements returns to BindAggregate.
            this.groupByMap[elementSubquery] = info;
            Expression resultExpr;
            if (resultSelector != null)
            {
                // g.Key reads the key expression. Using the elements parameter reaches
                // elementSubquery, whose entry in groupByMap lets an aggregate over it be computed
                // in the group select.
                this.map[resultSelector.Parameters[0]] = keyExpr;
                this.map[resultSelector.Parameters[1]] = elementSubquery;
                resultExpr = this.Visit(resultSelector.Body);
            }
            else
            {
                Type groupingType = typeof(Grouping<,>).MakeGenericType(keyExpr.Type, subqueryElemExpr.Type);
                // The key goes in argument 0 and the elements in argument 1. VisitMemberAccess
                // reads Key from the first, and VisitSequence treats the second as the group's
                // sequence.
                resultExpr = Expression.New(groupingType.GetConstructors()[0], keyExpr, elementSubquery);
            }
            ProjectedColumns pc = ColumnProjector.ProjectColumns(resultExpr, alias, groupExprs, projection.Source.Alias);
            if (resultSelector == null)
            {
                // A later Select over the groups meets the projected element subquery.
                this.groupByMap[((NewExpression)pc.Projector).Arguments[1]] = info;
            }
            // No WHERE and no ORDER BY; the group select only groups its source by the key parts.
            return new ProjectionExpression(
                new SelectExpression(TypeSystem.GetSequenceType(pc.Projector.Type), alias, pc.Columns, projection.Source, null, groupExprs, null),
                pc.Projector);
        }

        private Expression BindDistinct(Expression source)
        {
            ProjectionExpression projection = this.VisitSequence(source);
            string alias = this.GetNextAlias();
            ProjectedColumns pc = ColumnProjector.ProjectColumns(projection.Projector, alias, projection.Source.Alias);
            // The final true sets IsDistinct on the new select.
            return new ProjectionExpression(
                new SelectExpression(TypeSystem.GetSequenceType(pc.Projector.Type), alias, pc.Columns, projection.Source, null, null, null, true),
                pc.Projector);
        }

        /// <summary>
        /// At the root the aggregate is a one-row projection; inside a query it is a scalar
        /// subquery, or, over a group, computed in the group's select.
        /// </summary>
        private Expression BindAggregate(Expression source, MethodInfo method, LambdaExpression argument, bool isRoot)
        {
            Type returnType = method.ReturnType;
            // Count and LongCount both map to Count. Their return types (int and long) come from
            // the method.
            AggregateType aggType = GetAggregateType(method.Name);
            // Count's lambda is a filter; the lambdas of Min, Max, Sum and Average select the
            // value to aggregate.
            bool isPredicate = aggType == AggregateType.Count;
            ProjectionExpression projection = this.VisitSequence(source);
            GroupByInfo info;
            // A Count with a predicate over a group is bound as a plain scalar subquery and not
            // computed in the group's select.
            bool isGroup = this.groupByMap.TryGetValue(projection, out info) && !(isPredicate && argument != null);

            Expression argExpr = null;
            if (argument != null && isPredicate)
            {
                // The predicate becomes a WHERE over the source, and the count itself then has no
                // argument.
                projection = this.BindWhere(projection, argument);
            }
            else if (argument != null)
            {
                this.map[argument.Parameters[0]] = projection.Projector;
                argExpr = this.Visit(argument.Body);
            }
            else if (!isPredicate)
            {
                // With no selector, Min, Max, Sum and Average work on the element itself, such as
                // a sequence of numbers.
                argExpr = projection.Projector;
            }

            string alias = this.GetNextAlias();
            AggregateExpression aggExpr = new AggregateExpression(returnType, aggType, argExpr, false);
            // One aggregate column with no GROUP BY, so the select gives a single row.
            SelectExpression select = new SelectExpression(TypeSystem.GetSequenceType(returnType), alias,
                new[] { new ColumnDeclaration("agg", aggExpr) }, projection.Source, null);
            if (isRoot)
            {
                // At the root the result is the column agg of this one-row select.
                return new ProjectionExpression(select, new ColumnExpression(returnType, alias, "agg"));
            }
            ScalarExpression subquery = new ScalarExpression(returnType, select);
            if (isGroup)
            {
                Expression argInGroup = null;
                if (argument != null)
                {
                    // The same lambda is bound a second time, against the group's element
                    // expression, so its columns are those the group select can see.
                    this.map[argument.Parameters[0]] = info.Element;
                    argInGroup = this.Visit(argument.Body);
                }
                else if (!isPredicate)
                {
                    argInGroup = info.Element;
                }
                // Holds the group select's alias, the aggregate over the group's columns, and the
                // scalar subquery as a fallback.
                return new AggregateSubqueryExpression(info.Alias, new AggregateExpression(returnType, aggType, argInGroup, false), subquery);
            }
            return subquery;
        }

        private static AggregateType GetAggregateType(string methodName)
        {
            switch (methodName)
            {
                case "Min":
                    return AggregateType.Min;
                case "Max":
                    return AggregateType.Max;
                case "Sum":
                    return AggregateType.Sum;
                case "Average":
                    return AggregateType.Average;
                // Only Count and LongCount reach the default, since the other names are listed
                // above.
                default:
                    return AggregateType.Count;
            }
        }

        /// <summary>
        /// Inside a query Any is EXISTS. At the root it is a count of the rows, compared with 0
        /// on the client.
        /// </summary>
        private Expression BindAny(Expression source, LambdaExpression predicate, bool isRoot)
        {
            ProjectionExpression projection = this.VisitSequence(source);
            if (predicate != null)
            {
                projection = this.BindWhere(projection, predicate);
            }
            if (!isRoot)
            {
                // Inside a query the projector is dropped; only the rows of the source select
                // matter to EXISTS.
                return new ExistsExpression(projection.Source);
            }
            string alias = this.GetNextAlias();
            SelectExpression select = new SelectExpression(typeof(IEnumerable<int>), alias,
                new[] { new ColumnDeclaration("agg", new AggregateExpression(typeof(int), AggregateType.Count, null, false)) },
                projection.Source, null);
            // Example: a source with 3 rows gives agg = 3, so the projector yields true; with none
            // it yields false.
            return new ProjectionExpression(select,
                Expression.GreaterThan(new ColumnExpression(typeof(int), alias, "agg"), Expression.Constant(0)));
        }

        /// <summary>
        /// A local list gives IN with a value list; a query gives IN with its single column.
        /// </summary>
        private Expression BindContains(Expression source, Expression item)
        {
            ConstantExpression constant = source as ConstantExpression;
            // A constant that is not a table is a local collection. It is enumerated now, at bind
            // time, and each value becomes a constant of the item's type, so a list of 1, 2, 3
            // gives three int constants.
            if (constant != null && !IsTable(constant))
            {
                List<Expression> values = new List<Expression>();
                foreach (object value in (IEnumerable)constant.Value)
                {
                    values.Add(Expression.Constant(value, item.Type));
                }
                return new InExpression(this.Visit(item), values);
            }
            ProjectionExpression projection = this.VisitSequence(source);
            // The source query's select supplies the IN list.
            return new InExpression(this.Visit(item), projection.Source);
        }

        private ProjectionExpression VisitSequence(Expression source)
        {
            Expression expr = this.Visit(source);
            ProjectionExpression projection = expr as ProjectionExpression;
            if (projection != null)
                return projection;
            NewExpression nex = expr as NewExpression;
            // A Grouping built by BindGroupBy stands for its elements, which are the projection in
            // its second argument.
            if (nex != null && nex.Type.IsGenericType && nex.Type.GetGenericTypeDefinition() == typeof(Grouping<,>))
                return (ProjectionExpression)nex.Arguments[1];
            throw new NotSupportedException(string.Format("The expression '{0}' is not a sequence", source));
        }

        /// <summary>
        /// A root queryable of this provider: its expression is the constant holding it.
        /// </summary>
        private bool IsTable(Expression expression)
        {
            ConstantExpression c = expression as ConstantExpression;
            IQueryable q = c != null ? c.Value as IQueryable : null;
            // A root queryable's expression is a constant holding the queryable itself. A query
            // built by operators has a call as its expression, so it is not a table.
            return q != null && q.Provider == this.provider && q.Expression is ConstantExpression
                && ((ConstantExpression)q.Expression).Value == q;
        }

        protected override Expression VisitConstant(ConstantExpression c)
        {
            if (this.IsTable(c))
            {
                // Only root tables are replaced; other constants, including local lists, stay as
                // they are.
                return this.GetTableProjection(((IQueryable)c.Value).ElementType);
            }
            return c;
        }

        private ProjectionExpression GetTableProjection(Type rowType)
        {
            // The row type must carry a TableAttribute, whose Name is read below.
            TableAttribute table = (TableAttribute)Attribute.GetCustomAttribute(rowType, typeof(TableAttribute));
            string tableAlias = this.GetNextAlias();
            // The table gets one alias and the select over it another. Example: an Id column gives
            // the declaration Id = t0.Id, and the projector binds Id = t1.Id.
            string selectAlias = this.GetNextAlias();
            List<MemberBinding> bindings = new List<MemberBinding>();
            List<ColumnDeclaration> columns = new List<ColumnDeclaration>();
            foreach (PropertyInfo property in rowType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                ColumnAttribute column = (ColumnAttribute)Attribute.GetCustomAttribute(property, typeof(ColumnAttribute));
                // Properties without a ColumnAttribute are not read from the table and stay unset
                // in the projector.
                if (column == null)
                    continue;
                columns.Add(new ColumnDeclaration(column.Name, new ColumnExpression(property.PropertyType, tableAlias, column.Name)));
                bindings.Add(Expression.Bind(property, new ColumnExpression(property.PropertyType, selectAlias, column.Name)));
            }
            Type resultType = TypeSystem.GetSequenceType(rowType);
            return new ProjectionExpression(
                new SelectExpression(resultType, selectAlias, columns, new TableExpression(resultType, tableAlias, table.Name), null),
                Expression.MemberInit(Expression.New(rowType), bindings));
        }

        protected override Expression VisitParameter(ParameterExpression p)
        {
            Expression e;
            // A parameter mapped by a Bind method becomes the projector of its source. Others are
            // returned unchanged.
            if (this.map.TryGetValue(p, out e))
                return e;
            return p;
        }

        /// <summary>
        /// A member of a row, an anonymous type or a group is the expression it was built from.
        /// </summary>
        protected override Expression VisitMemberAccess(MemberExpression m)
        {
            // The inner expression is bound first, so chains such as x.A.B resolve from the inside
            // out.
            Expression source = this.Visit(m.Expression);
            MemberInitExpression init = source as MemberInitExpression;
            if (init != null)
            {
                foreach (MemberBinding binding in init.Bindings)
                {
                    MemberAssignment assignment = binding as MemberAssignment;
                    if (assignment != null && assignment.Member.Name == m.Member.Name)
                        return assignment.Expression;
                }
            }
            NewExpression nex = source as NewExpression;
            if (nex != null)
            {
                // Anonymous types list their members, so a member is found by position among the
                // constructor arguments.
                if (nex.Members != null)
                {
                    for (int i = 0; i < nex.Members.Count; i++)
                    {
                        if (MembersMatch(nex.Members[i], m.Member))
                            return nex.Arguments[i];
                    }
                }
                else if (nex.Type.IsGenericType && nex.Type.GetGenericTypeDefinition() == typeof(Grouping<,>) && m.Member.Name == "Key")
                {
                    // A Grouping is built without member names, so Key is matched by name to the
                    // key argument.
                    return nex.Arguments[0];
                }
            }
            // If the source cannot be taken apart, the access is rebuilt on the bound source.
            if (source != m.Expression)
                return Expression.MakeMemberAccess(source, m.Member);
            return m;
        }

        private static bool MembersMatch(MemberInfo a, MemberInfo b)
        {
            // Anonymous types may name their members by the property or by its get accessor.
            string name = a.Name.StartsWith("get_", StringComparison.Ordinal) && a is MethodInfo ? a.Name.Substring(4) : a.Name;
            return name == b.Name;
        }

        private static List<Expression> KeyParts(Expression key)
        {
            NewExpression nex = key as NewExpression;
            // A composite key such as new { a, b } gives one part per argument; any other key is a
            // single part.
            return nex != null ? new List<Expression>(nex.Arguments) : new List<Expression> { key };
        }

        private static Expression BuildPredicateWithNullsEqual(List<Expression> left, List<Expression> right, bool nullsEqual)
        {
            Expression result = null;
            // Parts are paired by position and left's count drives the loop. Empty lists give a
            // null predicate.
            for (int i = 0; i < left.Count; i++)
            {
                Expression eq = Expression.Equal(left[i], right[i]);
                // The NULL check is added only for reference and nullable types. Example: key
                // (int, string?) gives l0 = r0 AND ((l1 IS NULL AND r1 IS NULL) OR l1 = r1).
                if (nullsEqual && (!left[i].Type.IsValueType || TypeSystem.IsNullableType(left[i].Type)))
                {
                    eq = Expression.OrElse(Expression.AndAlso(new IsNullExpression(left[i]), new IsNullExpression(right[i])), eq);
                }
                result = result == null ? eq : Expression.AndAlso(result, eq);
            }
            return result;
        }

        /// <summary>
        /// Alias names the group select. Element is the element expression bound over that select's
        /// source, which aggregates over the group use.
        /// </summary>
        private sealed class GroupByInfo
        {
            public GroupByInfo(string alias, Expression element)
            {
                this.Alias = alias;
                this.Element = element;
            }

            public string Alias { get; private set; }
            public Expression Element { get; private set; }
        }
    }
}
