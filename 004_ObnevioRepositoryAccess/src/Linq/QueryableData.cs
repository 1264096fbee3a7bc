using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Represents a collection of values that support querying using LINQ. This is the root of the 
    /// complex queries that can be created for data that follows a structured format. 
    /// </summary>
    /// <typeparam name="TData">Type of data that has the LINQ interface implemented.</typeparam>
    internal class QueryableData<TData> : IOrderedQueryable<TData>
    {

        /// <summary>
        /// Creates an instance of <c>QueryableData</c>, with the specified <c>QueryProvider</c>.
        /// Uses default linq collection interface.
        /// </summary>
        /// <param name="provider">
        /// Provider for converting a LINQ query to a useful data filter.
        /// </param>
        public QueryableData(QueryProvider provider)
        {
            // The root expression is a constant pointing at this instance, which the provider sees
            // as the query source.
            Provider = provider;
            Expression = Expression.Constant(this);
        }
        /// <summary>
        /// Creates an instance of <c>QueryableData</c> with the specified <c>QueryProvider</c>,
        /// and takes the given expression as its base.
        /// </summary>
        /// <param name="provider">
        /// Linq query provider.
        /// </param>
        /// <param name="expression">
        /// Original clause in linq query specifying the start rules.
        /// </param>
        public QueryableData(QueryProvider provider, Expression expression)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            // Any expression used as a source must produce IQueryable<TData>, else it throws
            // ArgumentOutOfRangeException.
            if (!typeof(IQueryable<TData>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression");
            }
            
            Provider = provider;
            Expression = expression;
        }

        /// <summary>
        /// Gets the enumerator for the object.
        /// </summary>
        /// <returns>An enumerator used to retrieve all items specified in the query.</returns>
        public IEnumerator<TData> GetEnumerator()
        {
            // Each enumeration runs the query again through the provider; nothing is cached.
            return Provider.Execute<IEnumerable<TData>>(Expression).GetEnumerator();
        }
        /// <summary>
        /// Gets the generic enumerator for the object.
        /// </summary>
        /// <returns>An enumerator used to retrieve all items specified in the query.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return Provider.Execute<IEnumerable>(Expression).GetEnumerator();
        }

        /// <summary>
        /// Gets the type of data that can be iterated over by this <c>IQueryable</c> object.
        /// </summary>
        public Type ElementType
        {
            get { return typeof(TData); }
        }
        /// <summary>
        /// Gets the expression that was used to originally create this instance.
        /// </summary>
        public Expression Expression { get; private set; }
        /// <summary>
        /// Gets the provider used for query evaluation.
        /// </summary>
        public IQueryProvider Provider { get; private set; }
    }
}
