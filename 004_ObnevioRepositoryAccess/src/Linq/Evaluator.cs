using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Replaces constant sub-trees of a query expression with their values, so only
    /// parameter-dependent parts are left for translation.
    /// </summary>
    internal static class Evaluator
    {
        /// <summary>
        /// Performs evaluation and replacement of independent sub-trees
        /// </summary>
        /// <param name="expression">The root of the expression tree.</param>
        /// <param name="fnCanBeEvaluated">A function that decides whether a given expression node can be part of the local function.</param>
        /// <returns>A new tree with sub-trees evaluated and replaced.</returns>
        public static Expression PartialEval(Expression expression, Func<Expression, bool> fnCanBeEvaluated)
        {
            // Nominate runs first and the candidate set it returns drives the top-down rewrite.
            return SubtreeEvaluator.Eval(Nominator.Nominate(fnCanBeEvaluated, expression), expression);
        }

        /// <summary>
        /// Evaluates and replaces sub-trees when first candidate is reached (top-down)
        /// </summary>
        private class SubtreeEvaluator : ExpressionVisitor
        {
            /// <summary>
            /// Nodes are matched by reference, so a candidate is only found in the exact tree that
            /// was nominated.
            /// </summary>
            HashSet<Expression> candidates;

            private SubtreeEvaluator(HashSet<Expression> candidates)
            {
                this.candidates = candidates;
            }

            public static Expression Eval(HashSet<Expression> candidates, Expression exp)
            {
                return new SubtreeEvaluator(candidates).Visit(exp);
            }

            private static Expression Evaluate(Expression exp)
            {
                // A node that is already a constant is returned as is, with no compile.
                if (exp.NodeType == ExpressionType.Constant)
                    return exp;

                Type type = exp.Type;
                // Value types are boxed so the lambda fits Func<object>; passing type to
                // Expression.Constant restores the original static type.
                if (type.IsValueType)
                    exp = Expression.Convert(exp, typeof(object));

                var lambda = Expression.Lambda<Func<object>>(exp);
                // Each candidate is compiled and run once, at rewrite time, so side effects in it
                // happen here, not at query time.
                var fn = lambda.Compile();

                return Expression.Constant(fn(), type);
            }

            protected override Expression Visit(Expression exp)
            {
                if (exp == null)
                    return null;

                // The first candidate met from the top replaces its whole subtree, and its
                // children are not visited.
                if (this.candidates.Contains(exp))
                    return Evaluate(exp);

                return base.Visit(exp);
            }
        }

        /// <summary>
        /// Performs bottom-up analysis to determine which nodes can possibly
        /// be part of an evaluated sub-tree.
        /// </summary>
        private class Nominator : ExpressionVisitor
        {
            private Func<Expression, bool> fnCanBeEvaluated;
            private HashSet<Expression> candidates;
            /// <summary>
            /// Set when any node in the subtree just visited cannot be evaluated; it blocks that
            /// subtree's ancestors from being nominated.
            /// </summary>
            private bool cannotBeEvaluated;

            private Nominator(Func<Expression, bool> fnCanBeEvaluated)
            {
                this.candidates = new HashSet<Expression>();
                this.fnCanBeEvaluated = fnCanBeEvaluated;
            }

            public static HashSet<Expression> Nominate(Func<Expression, bool> fnCanBeEvaluated, Expression exp)
            {
                Nominator nominator = new Nominator(fnCanBeEvaluated);
                nominator.Visit(exp);
                return nominator.candidates;
            }

            protected override Expression Visit(Expression exp)
            {
                if (exp != null)
                {
                    // The flag is saved and cleared so each subtree is judged on its own, then
                    // merged back for siblings and parent.
                    bool saveCannotBeEvaluated = this.cannotBeEvaluated;
                    this.cannotBeEvaluated = false;
                    base.Visit(exp);
                    // A node is only nominated when none of its children blocked it, so candidates
                    // are whole evaluable subtrees.
                    if (!this.cannotBeEvaluated)
                    {
                        if (this.fnCanBeEvaluated(exp))
                            this.candidates.Add(exp);
                        else
                            this.cannotBeEvaluated = true;
                    }
                    // OR-ing the saved value back makes one blocked sibling block the shared
                    // parent too.
                    this.cannotBeEvaluated |= saveCannotBeEvaluated;
                }
                return exp;
            }
        }
    }
}
