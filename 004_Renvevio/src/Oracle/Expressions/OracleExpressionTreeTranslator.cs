/*
 * Adapts the shared ExpressionTreeTranslator's row-limiting output to Oracle's OFFSET … ROWS FETCH
 * NEXT … ROWS ONLY form. GenerateTop writes no text. It rewrites a TOP filter into an OffsetClause
 * that starts at 0 and clears the TopRowFilter, so a later GenerateLimitOffset on the same
 * QuerySpecification can print it. GenerateLimitOffset then emits the clause only when no
 * TopRowFilter remains.
 */
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Generic;
using Renvevio.Expressions;
using Renvevio.Interfaces;

namespace Renvevio.Oracle.Expressions
{
    public class OracleExpressionTreeTranslator : ExpressionTreeTranslator
    {
        public OracleExpressionTreeTranslator(
            ISqlGenerationHelper sqlGenerationHelper,
            IEnumerable<IExpressionFragmentTranslator> translators)
            : base(sqlGenerationHelper, translators)
        {
        }

        protected override void GenerateTop(QuerySpecification query)
        {
            // This mutates the query. For example, TOP 10 becomes OFFSET 0 ROWS FETCH NEXT 10 ROWS
            // ONLY. A query that already has an OffsetClause keeps its TopRowFilter as is.
            if (query.OffsetClause == null && query.TopRowFilter != null)
            {
                TopRowFilter topRowFilter = query.TopRowFilter;

                query.TopRowFilter = null;

                query.OffsetClause = new OffsetClause
                {
                    OffsetExpression = new IntegerLiteral { Value = "0" },
                    FetchExpression = topRowFilter.Expression
                };
            }
        }

        protected override void GenerateLimitOffset(QuerySpecification query)
        {
            // Nothing is written while a TopRowFilter is still set or when there is no offset
            // clause.
            if (query.TopRowFilter == null && query.OffsetClause != null)
            {
                OffsetClause offsetClause = query.OffsetClause;

                GenerateIdentifier("OFFSET");

                GenerateSpaceAndFragmentIfNotNull(offsetClause.OffsetExpression);

                GenerateSpaceAndIdentifier("ROWS");

                // Without a fetch expression only OFFSET n ROWS is written, which skips n rows and
                // returns all the rest.
                if (offsetClause.FetchExpression != null)
                {
                    GenerateSpaceAndIdentifier("FETCH NEXT");

                    GenerateSpaceAndFragmentIfNotNull(offsetClause.FetchExpression);

                    GenerateSpaceAndIdentifier("ROWS ONLY");
                }
            }
        }
    }
}
