/*
 * Writes one SQL keyword into a relational command builder. The keyword text comes from the
 * mapping delegate when Generate runs, not at construction. If the mapping returns null, nothing
 * is written, not even the optional trailing space.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Visitor;

namespace Renvevio.Expressions
{
    /// <summary>
    /// Represents the keyword token generator
    /// </summary>
    internal class KeywordGeneratorV1 : TokenGeneratorBase
    {
        private readonly SqlTokenType _keywordId;
        private readonly Func<SqlTokenType, string> _mapping;

        /// <summary>
        /// Convenience constructor that never appends a trailing space.
        /// </summary>
        public KeywordGeneratorV1(
            SqlTokenType keywordId,
            Func<SqlTokenType, string> mapping)
            : this(keywordId, mapping, false)
        {
        }
        public KeywordGeneratorV1(
            SqlTokenType keywordId,
            Func<SqlTokenType, string> mapping,
            bool appendSpace)
            : base(appendSpace)
        {
            _keywordId = keywordId;
            _mapping = mapping;
        }

        /// <inheritdoc />
        public override void Generate(IRelationalCommandBuilder builder)
        {
            // The mapping is called again on every Generate call, so its result is never cached.
            var keyword = _mapping(_keywordId);
            if (keyword != null)
            {
                builder.Append(keyword);
                AppendSpaceIfRequired(builder);
            }
        }
    }
}
