/*
 * Writes MySQL row-limiting clauses: LIMIT n for a top-row filter, and LIMIT with OFFSET for an
 * offset clause, emitted token by token through the base translator's generate helpers.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Zennemex.Renvevio.Sql.Ast;

namespace Renvevio.MySql.Expressions
{
    public class MySqlExpressionTreeTranslator : ExpressionTreeTranslator
    {

        public MySqlExpressionTreeTranslator(ISqlGenerationHelper sqlGenerationHelper
            , IEnumerable<IExpressionFragmentTranslator> translators)
            : base(sqlGenerationHelper, translators)
        {

        }

        /// <summary>
        /// Output is written in only two cases: an offset clause with no top-row filter, or a
        /// top-row filter with no offset clause; when both or neither are set, nothing is written.
        /// </summary>
        protected override void GenerateLimitOffset(QuerySpecification query)
        {
            if(query.TopRowFilter == null && query.OffsetClause != null)
            {
                var qry = query.OffsetClause;
                if(qry.FetchExpression != null)
                {
                    // A fetch of 10 with an offset of 20 gives LIMIT 10 OFFSET 20.
                    GenerateIdentifier("LIMIT");
                    GenerateSpaceAndFragmentIfNotNull(qry.FetchExpression);
                }
                else
                {
                    // MySQL needs a LIMIT before OFFSET; the largest unsigned BIGINT stands for "all rows".
                    GenerateIdentifier("LIMIT");
                    GenerateSpaceAndIdentifier("18446744073709551615");
                }
                GenerateSpaceAndIdentifier("OFFSET");
                GenerateSpaceAndFragmentIfNotNull(qry.OffsetExpression);

                return;
            }
            else if(query.TopRowFilter != null && query.OffsetClause == null)
            {
                GenerateIdentifier("LIMIT");
                GenerateSpaceAndFragmentIfNotNull(query.TopRowFilter);
            }
        }
    }
}
