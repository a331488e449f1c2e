/*
 * Writes a stored identifier, upper-cased, into an Entity Framework Core relational command
 * builder, then lets the base class add a trailing space if it was built to.
 */
using System;
using System.Linq.Expressions;

namespace Renvevio.Expressions
{
    internal class IdentifierGeneratorV1 : TokenGeneratorBase
    {

        private readonly string _identifier;

        /// <summary>
        /// Defaults to no trailing space.
        /// </summary>
        public IdentifierGeneratorV1(string identifier)
            : this(identifier, false)
        { }

        public IdentifierGeneratorV1(string identifier, bool appendSpace)
            : base(appendSpace)
        {
            _identifier = identifier;
        }

        public override void Generate(Microsoft.EntityFrameworkCore.Storage.IRelationalCommandBuilder builder)
        {
            // The invariant culture keeps casing the same on every machine, so "select" always
            // becomes "SELECT".
            builder.Append(_identifier.ToUpperInvariant());
            AppendSpaceIfRequired(builder);
        }
    }
}
