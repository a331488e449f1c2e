/*
 * Turns three custom expression nodes into MySQL SQL text and leaves every other node to Pomelo's
 * MySQL generator. VisitExtension routes each node by its type to a writer that appends to the
 * inherited Sql builder, so the output order follows the visit order. Parameters are registered on
 * that same builder once per name, and columns and tables are written as delimited identifiers.
 */
using Zennemex.Renvevio.Core;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Pomelo.EntityFrameworkCore.MySql.Query.ExpressionVisitors.Internal;
using System.Linq;
using System.Linq.Expressions;

namespace Renvevio.MySql.Expressions
{
    internal class ExtMySqlQuerySqlGenerator : MySqlQuerySqlGenerator
    {
        /// <summary>
        /// Taken from the dependencies, so quoting and parameter naming follow the provider's own
        /// rules.
        /// </summary>
        private readonly ISqlGenerationHelper _sqlGenerationHelper;

        public ExtMySqlQuerySqlGenerator(QuerySqlGeneratorDependencies dependencies) : base(dependencies, default)
        {
            _sqlGenerationHelper = dependencies.SqlGenerationHelper;
        }

        protected override Expression VisitExtension(Expression extensionExpression)
        {
            var result = extensionExpression switch
            {
                ExtSqlParameterExpression extSqlParameterExpression => VisitExtSqlParameterExpression(extSqlParameterExpression)
                , ExtSqlColumnExpression extSqlColumnExpression => VisitExtSqlColumnExpression(extSqlColumnExpression)
                , ExtSqlTableExpression extSqlTableExpression => VisitExtSqlTableExpression(extSqlTableExpression)
                , _ => base.VisitExtension(extensionExpression)
            };
            return result;
        }

        protected Expression VisitExtSqlParameterExpression(ExtSqlParameterExpression sqlParameterExpression)
        {
            var parameterName = _sqlGenerationHelper.GenerateParameterName(sqlParameterExpression.Name);
            // A name that is already registered is not added again. A parameter named p0 that
            // appears in both a WHERE and a SELECT yields one bound parameter but two placeholders
            // in the text.
            if (Sql.Parameters.All(p => p.InvariantName != sqlParameterExpression.Name))
            {
                Sql.AddParameter(sqlParameterExpression.Name, parameterName,
                    sqlParameterExpression.TypeMapping, false);
            }

            Sql.Append(_sqlGenerationHelper.GenerateParameterNamePlaceholder(sqlParameterExpression.Name));
            // Returns the node unchanged, since the visit exists only for the SQL it appends.
            return sqlParameterExpression;
        }

        protected Expression VisitExtSqlColumnExpression(ExtSqlColumnExpression columnExpression)
        {
            // Writes alias.column with both parts delimited, so the column is qualified by the
            // table alias and not by the table name.
            Sql.Append(_sqlGenerationHelper.DelimitIdentifier(columnExpression.Table.Alias))
               .Append(".")
               .Append(_sqlGenerationHelper.DelimitIdentifier(columnExpression.Name));

            return columnExpression;
        }

        protected Expression VisitExtSqlTableExpression(ExtSqlTableExpression tableExpression)
        {
            // Writes the delimited table name, then the base class's alias separator, then the
            // delimited alias.
            Sql.Append(_sqlGenerationHelper.DelimitIdentifier(tableExpression.Name))
               .Append(AliasSeparator)
               .Append(_sqlGenerationHelper.DelimitIdentifier(tableExpression.Alias));

            return tableExpression;
        }
    }
}
