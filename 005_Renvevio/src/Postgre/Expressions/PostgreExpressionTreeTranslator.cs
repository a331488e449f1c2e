/*
 * Specialises the shared expression tree translator so that PostgreSQL row limits are written in
 * LIMIT/OFFSET form. GenerateLimitOffset checks the query's top-row filter and offset clause and
 * writes a clause when one of them is present without the other; when neither is set, nothing is
 * added.
 */
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Generic;
using System.Linq.Expressions;
using Renvevio.Expressions;
using Renvevio.Interfaces;

namespace Renvevio.Postgre.Expressions
{
    public class PostgreExpressionTreeTranslator : ExpressionTreeTranslator
    {
        public PostgreExpressionTreeTranslator(
            ISqlGenerationHelper sqlGenerationHelper,
            IEnumerable<IExpressionFragmentTranslator> translators)
            : base(sqlGenerationHelper, translators)
        {
        }

        protected override void GenerateLimitOffset(QuerySpecification query)
        {
            if (query.TopRowFilter is null
                && query.OffsetClause is not null)
            {
                //format: [LIMIT { limit | ALL }] [OFFSET start]
                OffsetClause offset = query.OffsetClause;

                // The fetch count is optional. With offset 20 and fetch 10 the output is LIMIT 10
                // OFFSET 20, and without a fetch it is just OFFSET 20.
                if (offset.FetchExpression is not null)
                {
                    GenerateIdentifier("LIMIT");
                    GenerateSpaceAndFragmentIfNotNull(offset.FetchExpression);
                }

                GenerateSpaceAndIdentifier("OFFSET");
                GenerateSpaceAndFragmentIfNotNull(offset.OffsetExpression);
            }
            else if (query.TopRowFilter is not null
                   && query.OffsetClause is null)
            {
                //format: [LIMIT count]
                GenerateIdentifier("LIMIT");
                // A plain top-row filter of 5 gives LIMIT 5.
                GenerateSpaceAndFragmentIfNotNull(query.TopRowFilter);
            }
        }
    }
}
