/*
 * LINQ provider that turns expression trees into command text and runs it through one
 * LfConnection. Execute runs the tree through a chain of rewriting passes to get a
 * ProjectionExpression. It then formats the projection's source into a QueryCommand, stores the
 * text on the context, and compiles a projector that a ProjectionReader applies to each row of an
 * LfDataReader. Nested projections become sub-commands that call Execute again on the provider
 * found through the root queryable, so they share the connection. Execute<TResult> reduces
 * single-value queries to their first projected element. A lambda passed to Execute yields a
 * compiled delegate instead of results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Reflection;
using Obnevio.RepositoryAccess.Data;

namespace Obnevio.RepositoryAccess.Linq
{
    // Provides IQueryProvider implementation for executing queries against the RepositoryAccess façade
    internal sealed class QueryProvider : IQueryProvider
    {
        private LfConnection connection;
        private RepositoryContext context;

        public QueryProvider(RepositoryContext context, LfConnection connection)
        {
            // The context is not checked here, but the connection is, because every command is
            // created from it.
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            this.connection = connection;
            this.context = context;
        }

        /// <summary>
        /// Only wraps the expression. Nothing runs until the queryable is enumerated or executed.
        /// </summary>
        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new QueryableData<TElement>(this, expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            // Reflection builds QueryableData<T> for the element type of the expression, for
            // example T = Foo for an IQueryable<Foo>.
            Type elementType = TypeSystem.GetElementType(expression.Type);
            try
            {
                Type qType = typeof(QueryableData<>).MakeGenericType(elementType);
                return (IQueryable)Activator.CreateInstance(qType, new object[] { this, expression });
            }
            catch (TargetInvocationException tie)
            {
                // Activator wraps constructor exceptions in TargetInvocationException; rethrowing
                // the inner exception gives callers the original exception type.
                throw tie.InnerException;
            }
        }

        public TResult Execute<TResult>(Expression expression)
        {            
            IDisposable result = null;
            // A result type that is not a sequence is a single value, as from Count or First. The
            // first element of the projected sequence is returned and the reader disposed; with no
            // row, the OrDefault methods give the default value and the others throw. Sequence
            // results are returned unenumerated.
            if (TypeSystem.GetElementType(expression.Type) == expression.Type)
            {
                // The using block disposes the reader even when the loop returns the first element
                // early.
                using (result = (IDisposable)Execute(expression))
                {
                    foreach (TResult i in (IEnumerable)result)
                    {
                        return i;
                    }
                }
                if (expression is MethodCallExpression call && call.Method.Name.EndsWith("OrDefault", StringComparison.Ordinal))
                {
                    return default(TResult);
                }
                throw new InvalidOperationException("Sequence contains no elements");
            }

            // Sequence results are cast and returned with the reader still open; whoever
            // enumerates them owns the reader.
            return (TResult)Execute(expression);
        }

        public object Execute(Expression expression)
        {
            LambdaExpression lambda = expression as LambdaExpression;
            if (lambda != null)
            {
                // For a lambda, only its body is translated; its parameters are reused below for
                // the compiled delegate.
                expression = lambda.Body;
            }
            ProjectionExpression projection = this.Translate(expression);

            // Only the projection's source becomes command text; the projector runs on the client
            // against each row.
            QueryCommand command = QueryFormatter.Format(projection.Source);
            // This is set before the command runs, so it is also updated for queries that later
            // fail.
            context.LastCommandText = command.CommandText;

            // Builds the expression (QueryProvider)root.Provider. Compiled code finds the provider
            // at run time through the root queryable instead of capturing this instance.
            Expression providerAccess = Expression.Convert(Expression.Property(RootQueryableFinder.Find(expression), typeof(IQueryable).GetProperty("Provider")), typeof(QueryProvider));

            LambdaExpression fnProjector = ProjectionBuilder.Build(projection, providerAccess);
            // Boxing the return gives a lambda from LfDataReader to object, which matches the Func
            // that Execute(QueryCommand, …) expects.
            LambdaExpression fnReader = GetReader(fnProjector, /*boxReturn*/ true);
            if (lambda != null)
            {
                // The call to Execute(command, fnReader) is converted to the lambda's result type
                // and wrapped with the same parameters. The query runs only when the returned
                // delegate is invoked.
                Expression call =
                    Expression.Call(
                        providerAccess,
                        "Execute",
                        null,
                        Expression.Constant(command),
                        fnReader);

                call = Expression.Convert(call, expression.Type);
                LambdaExpression gator = Expression.Lambda(lambda.Type, call, lambda.Parameters);
                return gator.Compile();
            }
            else
            {
                Func<LfDataReader, object> fnRead = (Func<LfDataReader, object>)fnReader.Compile();
                return this.Execute(command, fnRead);
            }
        }

        public object Execute(QueryCommand command, Func<LfDataReader, object> fnRead)
        {
            // Each execution gets a new command on the shared connection.
            LfCommand cmd = connection.CreateCommand();
            cmd.CommandText = command.CommandText;
            // The values go as bind variables: the server parses the text, then takes them.
            if (command.ParameterValues.Count > 0)
            {
                for (int i = 0; i < command.ParameterValues.Count; i++)
                {
                    // Values are matched to parameters by position: value i goes to parameter i.
                    cmd.Parameters[i].Value = command.ParameterValues[i];
                }
                // Prepare and FinishParameters run only when there are values; a query without
                // parameters goes straight to ExecuteReader.
                cmd.Prepare();
                cmd.FinishParameters();
            }

            // The reader is not disposed here; it passes to the object returned by fnRead and then
            // to its consumer.
            LfDataReader reader = cmd.ExecuteReader();
            return fnRead(reader);
        }

        private ProjectionExpression Translate(Expression expression)
        {
            // Pre-evaluates sub expressions that can be evaluated locally
            expression = Evaluator.PartialEval(expression, new Func<Expression, bool>(CanBeEvaluatedLocally));
            // Map IQueryable queries to data expressions
            expression = QueryBinder.Bind(this, expression);
            // Aggregate
            expression = AggregateRewriter.Rewrite(expression);
            // Remove unused column definitions
            expression = UnusedColumnRemover.Remove(expression);
            // Flatten subqueries when possible
            expression = RedundantSubqueryRemover.Remove(expression);
            // Convert multiple order-bys into thenbys
            expression = OrderByRewriter.Rewrite(expression);
            // Remove more sub queries
            expression = RedundantSubqueryRemover.Remove(expression);
            // Assumes binding produced a ProjectionExpression at the root; any other node type
            // makes this cast throw InvalidCastException.
            return (ProjectionExpression)expression;                        
        }

        /// <summary>
        /// Returns false for constants holding this provider's queryables, for Enumerable or
        /// Queryable calls, and for parameter and lambda nodes; anything else is allowed. For
        /// example, in q.Where(x =&gt; x.Id == id) the captured id becomes a constant, while x and
        /// the Where call stay in the tree.
        /// </summary>
        private bool CanBeEvaluatedLocally(Expression expression)
        {
            ConstantExpression cex = expression as ConstantExpression;
            if (cex != null)
            {
                IQueryable q = cex.Value as IQueryable;
                // Don't eval any queries associated with this Query Provider.  Those will be added
                // to the tree later.
                if (q != null && q.Provider == this)
                {
                    return false;
                }
            }

            MethodCallExpression mc = expression as MethodCallExpression;
            if (mc != null)
            {
                // Query operators stay in the tree so QueryBinder can translate them instead of
                // running them locally.
                if (mc.Method.DeclaringType == typeof(Enumerable) || mc.Method.DeclaringType == typeof(Queryable))
                {
                    return false;
                }
            }

            return expression.NodeType == ExpressionType.Convert && expression.Type == typeof(object)
                || (expression.NodeType != ExpressionType.Parameter && expression.NodeType != ExpressionType.Lambda);
        }     

        private static LambdaExpression GetReader(LambdaExpression fnProjector, bool boxReturn)
        {
            // Wraps the projector in a ProjectionReader<T> constructed from a LfDataReader.
            ParameterExpression readerParam = Expression.Parameter(typeof(LfDataReader), "reader");
            // Takes the first constructor of ProjectionReader<T>, with T as the projector's result
            // type, and relies on it taking the reader and the projector lambda. For example, a
            // projector that yields string produces a ProjectionReader<string>.
            ConstructorInfo ctor = typeof(ProjectionReader<>).MakeGenericType(fnProjector.Body.Type).GetConstructors()[0];
            Expression body = Expression.New(ctor, readerParam, fnProjector);
            if (boxReturn && body.Type != typeof(object))
            {
                body = Expression.Convert(body, typeof(object));
            }
            return Expression.Lambda(body, readerParam);
        }

        /// <summary>
        /// Rewrites the projector so that every column of this projection reads its value from the
        /// reader parameter by ordinal.
        /// </summary>
        class ProjectionBuilder : ExpressionVisitor
        {
            private ProjectionExpression projection;
            private Expression providerAccess;
            private ParameterExpression lfDataReaderParam;
            private Dictionary<string, int> nameMap;

            private ProjectionBuilder(ProjectionExpression projection, Expression providerAccess)
            {
                this.projection = projection;
                this.providerAccess = providerAccess;
                this.lfDataReaderParam = Expression.Parameter(typeof(LfDataReader), "reader");
                // Maps each column name to its position in Source.Columns, for example Id→0 and
                // Name→1. A duplicate name makes ToDictionary throw.
                this.nameMap = projection.Source.Columns.Select((c, i) => new { c, i }).ToDictionary(x => x.c.Name, x => x.i);
            }            

            public static LambdaExpression Build(ProjectionExpression projection, Expression providerAccess)
            {
                ProjectionBuilder builder = new ProjectionBuilder(projection, providerAccess);
                Expression body = builder.Visit(projection.Projector);

                return Expression.Lambda(body, builder.lfDataReaderParam);
            }

            protected override Expression VisitColumn(ColumnExpression c)
            {
                // Only columns belonging to this projection's source alias are rewritten; columns
                // with other aliases are returned unchanged.
                if (c.Alias == this.projection.Source.Alias)
                {
                    int index = this.nameMap[c.Name];

                    // Default value when the column value is null. Set it to the closest thing
                    // to null as possible.
                    Expression defaultValue;
                    // An int column reads as 0 when the value is null, while int? and string
                    // columns read as null.
                    if ((!c.Type.IsValueType) || (TypeSystem.IsNullableType(c.Type)))
                    {
                        defaultValue = Expression.Constant(null, c.Type);
                    }
                    else
                    {
                        defaultValue = Expression.Constant(Activator.CreateInstance(c.Type), c.Type);
                    }
                    // IsDbNull is tested first, so GetValue and ChangeType are never called on a
                    // null value.
                    return Expression.Condition(
                        Expression.Call(lfDataReaderParam, "IsDbNull", null, Expression.Constant(index)),
                        defaultValue,
                        // GetValue gives a large-object column's Guid id, so a byte[] column reads its blob.
                        c.Type == typeof(byte[]) ? (Expression)Expression.Call(typeof(ProjectionBuilder), "ReadBytes", null, lfDataReaderParam, Expression.Constant(index)) :
                        // Convert(reader.GetValue(0), type);
                        Expression.Convert(
                            Expression.Call(
                                // ChangeType converts the database value to the non-nullable column type,
                                // which Expression.Convert then converts to the column type.
                                typeof(System.Convert), "ChangeType", null,
                                Expression.Call(lfDataReaderParam, "GetValue", null, Expression.Constant(index)),
                                Expression.Constant(TypeSystem.GetNonNullableType(c.Type))),
                        c.Type));                            
                }
                return c;
            }

            /// <summary>
            /// Called from the generated expression by method name. It copies the whole blob stream
            /// into memory.
            /// </summary>
            private static byte[] ReadBytes(LfDataReader reader, int ordinal)
            {
                System.IO.MemoryStream bytes = new System.IO.MemoryStream();
                reader.GetBlob(ordinal).CopyTo(bytes);
                return bytes.ToArray();
            }

            /// <summary>
            /// A nested projection is not inlined. It becomes a runtime call to Execute, which runs
            /// its sub-command each time the outer projector reaches it, and the result is cast to
            /// IEnumerable&lt;T&gt;.
            /// </summary>
            protected override Expression VisitProjection(ProjectionExpression p)
            {
                // Runs a sub-command on the same connection
                QueryCommand command = QueryFormatter.Format(p.Source);
                LambdaExpression fnProjector = ProjectionBuilder.Build(p, this.providerAccess);
                LambdaExpression fnReader = QueryProvider.GetReader(fnProjector, /*boxReturn*/ true);
                Type elementType = typeof(IEnumerable<>).MakeGenericType(p.Projector.Type);
                return Expression.Convert(
                    Expression.Call(
                        providerAccess,
                        "Execute",
                        null,
                        Expression.Constant(command),
                        fnReader),
                    elementType);
            }
        }

        class RootQueryableFinder : ExpressionVisitor
        {
            // This class finds an IQueryable reference as the root query. It will be used to create an IQueryable.Provider field at runtime.
            // By always using the root provider, the root query's connection will get reused by subsequent queries.
            private Expression root;

            private RootQueryableFinder() { }

            /// <summary>
            /// Returns null when no node has an IQueryable type.
            /// </summary>
            public static Expression Find(Expression expression)
            {
                RootQueryableFinder rqf = new RootQueryableFinder();
                rqf.Visit(expression);
                return rqf.root;
            }

            protected override Expression Visit(Expression exp)
            {
                // Children are visited before the node itself is checked, so the first IQueryable
                // found is the innermost one. In source.Where(...), for example, the source
                // constant is kept rather than the Where call.
                Expression e = base.Visit(exp);
                if (this.root == null //Only assign the root once
                    && e != null && typeof(IQueryable).IsAssignableFrom(e.Type))
                {
                    this.root = e;
                }
                return e;
            }
        }
    }
}
