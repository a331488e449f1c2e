/*
 * Extends the Oracle EF Core SQL generator so that three custom expression nodes are written into
 * the command text. VisitExtension routes parameter, column and table nodes to dedicated writers
 * and hands every other node to the base generator. Parameters are registered on the shared Sql
 * command builder at most once per name. A parameter marked IsDetach is registered but never
 * printed. VisitSelect deals with detached parameters before the base class writes the SELECT
 * list, so they add a command parameter without producing a projected column.
 */
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Oracle.EntityFrameworkCore.Query.Sql.Internal;
using System.Linq;
using System.Linq.Expressions;

namespace Renvevio.Oracle.Expressions
{
    internal class ExtOracleQuerySqlGenerator : OracleQuerySqlGenerator
    {
        private readonly ISqlGenerationHelper _sqlGenerationHelper;

        /// <summary>
        /// Only the SQL generation helper is kept from the dependencies. The base constructor
        /// receives null for its two other arguments.
        /// </summary>
        public ExtOracleQuerySqlGenerator(QuerySqlGeneratorDependencies dependencies) : base(dependencies, null, null)
        {
            _sqlGenerationHelper = dependencies.SqlGenerationHelper;
        }

        protected override Expression VisitExtension(Expression extensionExpression)
        {
            return extensionExpression switch
            {
                ExtSqlParameterExpression sqlParameterExpression
                    => VisitExtSqlParameterExpression(sqlParameterExpression),

                ExtSqlColumnExpression sqlColumnExpression
                  => VisitExtSqlColumnExpression(sqlColumnExpression),

                ExtSqlTableExpression tableExpression
                 => VisitExtSqlTableExpression(tableExpression),

                _ => base.VisitExtension(extensionExpression),
            };
        }
        protected Expression VisitExtSqlParameterExpression(ExtSqlParameterExpression sqlParameterExpression)
        {
            var invariantName = _sqlGenerationHelper.GenerateParameterName(sqlParameterExpression.Name);

            // The expression's Name is stored as the invariant name, and the helper-generated form
            // becomes the command-level name. This check therefore skips registration when the
            // same Name is visited again. The placeholder below is still appended on each visit.
            if (Sql.Parameters.All(p => p.InvariantName != sqlParameterExpression.Name))
            {
                Sql.AddParameter(
                   sqlParameterExpression.Name,
                   invariantName,
                   sqlParameterExpression.TypeMapping,
                   false);
            }

            // Detached parameters end here, after registration, so they reach the command's
            // parameter list without appearing in the SQL text.
            if (!sqlParameterExpression.IsDetach)
            {
                Sql.Append(_sqlGenerationHelper.GenerateParameterNamePlaceholder(sqlParameterExpression.Name));
            }

            return sqlParameterExpression;
        }

        /// <summary>
        /// Writes alias.column, with each part passed through the helper's DelimitIdentifier. For
        /// example, alias T and column NAME come out as the delimited T, a dot, then the delimited
        /// NAME.
        /// </summary>
        protected Expression VisitExtSqlColumnExpression(ExtSqlColumnExpression columnExpression)
        {
            Sql.Append(_sqlGenerationHelper.DelimitIdentifier(columnExpression.Table.Alias))
                .Append(".")
                .Append(_sqlGenerationHelper.DelimitIdentifier(columnExpression.Name));

            return columnExpression;
        }

        /// <summary>
        /// Writes the delimited table name, the base generator's AliasSeparator, then the delimited
        /// alias, for use in FROM-style positions.
        /// </summary>
        protected Expression VisitExtSqlTableExpression(ExtSqlTableExpression tableExpression)
        {
            Sql.Append(_sqlGenerationHelper.DelimitIdentifier(tableExpression.Name))
                .Append(AliasSeparator)
                .Append(_sqlGenerationHelper.DelimitIdentifier(tableExpression.Alias));

            return tableExpression;
        }

        /// <summary>
        /// This mutates the select expression's projection list in place before the base class
        /// renders it. If Projection is not an IList, nothing is removed here.
        /// </summary>
        protected override Expression VisitSelect(SelectExpression selectExpression)
        {
            if (selectExpression.Projection.Any())
            {
                if (selectExpression.Projection is System.Collections.Generic.IList<ProjectionExpression> projection)
                {
                    for (var i = 0; i < projection.Count; i++)
                    {
                        if (projection[i].Expression is ExtSqlParameterExpression sqlParameterExpression
                        && sqlParameterExpression.IsDetach)
                        {
                            VisitExtSqlParameterExpression(sqlParameterExpression);

                            // Removing shifts later items down, and i-- makes the loop re-check
                            // the slot. Example: with [A, P(detached), B], P is registered and
                            // removed at index 1. The index then returns to 1, so B is checked
                            // next.
                            projection.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }

            return base.VisitSelect(selectExpression);
        }
    }
}
