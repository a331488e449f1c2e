/*
 * Base for generators that write tokens into a relational command builder, with a constructor flag
 * that decides whether a space follows.
 */
using Microsoft.EntityFrameworkCore.Storage;

namespace Renvevio.Expressions
{
    abstract class TokenGeneratorBase : ITokenGenerator
    {
        private readonly bool _appendSpace;

        public abstract void Generate(IRelationalCommandBuilder builder);

        protected TokenGeneratorBase(bool appendSpace)
        {
            _appendSpace = appendSpace;
        }

        /// <summary>
        /// Adds exactly one space, and only when the flag was true.
        /// </summary>
        protected void AppendSpaceIfRequired(IRelationalCommandBuilder builder)
        {
            if (_appendSpace)
            {
                builder.Append(" ");
            }
        }
    }
}
