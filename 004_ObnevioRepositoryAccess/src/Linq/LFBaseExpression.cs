/*
 * Base for the custom query nodes: stores the node type and result type passed in and returns them
 * from the NodeType and Type overrides.
 */
using System;
using System.Linq.Expressions;

namespace Obnevio.RepositoryAccess.Linq
{
    internal class LFBaseExpression : Expression
    {

        private ExpressionType expType;
        private Type type;

        public LFBaseExpression(ExpressionType expType, Type type)
        {
            this.expType = expType;
            this.type = type;
        }

        public override ExpressionType NodeType
        {
            get { return this.expType; }
        }

        public override Type Type
        {
            get { return this.type; }
        }
    }
}
