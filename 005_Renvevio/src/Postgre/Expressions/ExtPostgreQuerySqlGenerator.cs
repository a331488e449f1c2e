/*
 * Extends the Npgsql query SQL generator so that three custom expression nodes can be written into
 * PostgreSQL command text. VisitExtension routes the Ext parameter, column and table nodes to
 * their own writers and hands every other node to the base generator. Each writer appends to the
 * inherited Sql builder, which gathers both the command text and its parameters, and then returns
 * the node unchanged.
 */
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql.EntityFrameworkCore.PostgreSQL.Query.Internal;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Renvevio.Postgre.Expressions
{
    class ExtPostgreQuerySqlGenerator : NpgsqlQuerySqlGenerator
    {
        private readonly ISqlGenerationHelper _sqlGenerationHelper;

        public ExtPostgreQuerySqlGenerator(
            QuerySqlGeneratorDependencies dependencies, 
            bool reverseNullOrderingEnabled, 
            Version postgresVersion) 
            : base(dependencies, reverseNullOrderingEnabled, postgresVersion)
        {
            // Cached here so the writers below format parameter names and identifiers the same way
            // the base generator does.
            _sqlGenerationHelper = dependencies.SqlGenerationHelper;
        }

        protected override Expression VisitExtension(Expression extensionExpression)
        {
            return extensionExpression switch
            {
                ExtSqlParameterExpression sqlParameterExpression 
                => VisitExtSqlParameterExpression(sqlParameterExpression),

                ExtSqlColumnExpression sqlColumnExpression => VisitExtSqlColumnExpression(sqlColumnExpression),
                ExtSqlTableExpression sqlTableExpression => VisitExtSqlTableExpression(sqlTableExpression),
                _ => base.VisitExtension(extensionExpression),
            };
        }

        protected Expression VisitExtSqlParameterExpression(ExtSqlParameterExpression sqlParameterExpression)
        {
            var parameterName = _sqlGenerationHelper.GenerateParameterName(sqlParameterExpression.Name);

            // A parameter is registered only the first time its name appears. A name used twice,
            // say in two filters, yields one command parameter and two placeholders.
            if (Sql.Parameters.All(p => p.InvariantName != sqlParameterExpression.Name))
            {
                // The parameter is registered as not nullable, with the node's own type mapping.
                Sql.AddParameter(
                    sqlParameterExpression.Name,
                    parameterName,
                    sqlParameterExpression.TypeMapping,
                    nullable: false);
            }

            Sql.Append(_sqlGenerationHelper.GenerateParameterNamePlaceholder(sqlParameterExpression.Name));
            return sqlParameterExpression;
        }

        protected Expression VisitExtSqlColumnExpression(ExtSqlColumnExpression columnExpression)
        {
            // Writes the table alias, a dot and the column name, with each name delimited, so
            // every column is qualified by its table alias.
            Sql.Append(_sqlGenerationHelper.DelimitIdentifier(columnExpression.Table.Alias))
                .Append(".")
                .Append(_sqlGenerationHelper.DelimitIdentifier(columnExpression.Name));

            return columnExpression;
        }

        protected Expression VisitExtSqlTableExpression(ExtSqlTableExpression tableExpression)
        {
            // Writes the delimited table name, then the base generator's alias separator, then the
            // delimited alias.
            Sql.Append(_sqlGenerationHelper.DelimitIdentifier(tableExpression.Name))
                .Append(AliasSeparator)
                .Append(_sqlGenerationHelper.DelimitIdentifier(tableExpression.Alias));

            return tableExpression;
        }
    }
}
