/*
 * Turns three custom expression types into SQL Server text on top of the standard generator:
 * parameters, columns qualified by their table alias, and tables followed by an alias.
 * VisitExtension sends each custom type to its own visitor and passes every other expression to
 * the base class. A parameter is added to the command only once for each invariant name. A
 * parameter marked as detached is added to the command but writes no placeholder. VisitSelect
 * first takes detached parameters out of the projection, after adding them to the command, so they
 * can still be bound but never appear in the SELECT list.
 */
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.SqlServer.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Renvevio.SqlServer.Expressions
{
    class ExtSqlServerQuerySqlGenerator : SqlServerQuerySqlGenerator
    {
        /// <summary>
        /// Taken from the generator's dependencies and used for quoting identifiers and for
        /// building parameter names and placeholders.
        /// </summary>
        private readonly ISqlGenerationHelper _sqlGenerationHelper;

        public ExtSqlServerQuerySqlGenerator(QuerySqlGeneratorDependencies dependencies)
            : base(dependencies)
        {
            _sqlGenerationHelper = dependencies.SqlGenerationHelper;
        }

        protected override Expression VisitExtension(Expression extensionExpression)
        {
            Expression result;

            switch (extensionExpression)
            {
                case ExtSqlParameterExpression sqlParameterExpression:
                    result = VisitExtSqlParameterExpression(sqlParameterExpression);
                    break;

                case ExtSqlColumnExpression columnExpression:
                    result = VisitExtSqlColumnExpression(columnExpression);
                    break;

                case ExtSqlTableExpression tableExpression:
                    result = VisitExtSqlTableExpression(tableExpression);
                    break;

                default:
                    result = base.VisitExtension(extensionExpression);
                    break;
            }

            return result;
        }

        protected Expression VisitExtSqlParameterExpression(ExtSqlParameterExpression sqlParameterExpression)
        {
            var parameterName = _sqlGenerationHelper.GenerateParameterName(sqlParameterExpression.Name);

            // if parameter is not created yet, create one.
            if (Sql.Parameters.All(p => p.InvariantName != sqlParameterExpression.Name))
            {
                // This runs only when no existing parameter has the same invariant name, so a
                // parameter referenced several times produces one command parameter.
                Sql.AddParameter(sqlParameterExpression.Name, parameterName, sqlParameterExpression.TypeMapping, false);
            }

            // A detached parameter stays in the command's parameter list but adds no text to the
            // SQL.
            if (!sqlParameterExpression.IsDetach)
            {
                Sql.Append(_sqlGenerationHelper.GenerateParameterNamePlaceholder(sqlParameterExpression.Name));
            }

            return sqlParameterExpression;
        }

        protected Expression VisitExtSqlColumnExpression(ExtSqlColumnExpression columnExpression)
        {
            // For example, alias t and column Id give [t].[Id] with SQL Server delimiting.
            Sql.Append(_sqlGenerationHelper.DelimitIdentifier(columnExpression.Table.Alias))
                .Append(".")
                .Append(_sqlGenerationHelper.DelimitIdentifier(columnExpression.Name));

            return columnExpression;
        }

        protected Expression VisitExtSqlTableExpression(ExtSqlTableExpression tableExpression)
        {
            // Writes the delimited table name, the base generator's alias separator, and then the
            // delimited alias.
            Sql.Append(_sqlGenerationHelper.DelimitIdentifier(tableExpression.Name))
               .Append(AliasSeparator)
               .Append(_sqlGenerationHelper.DelimitIdentifier(tableExpression.Alias));

            return tableExpression;
        }

        protected override Expression VisitSelect(SelectExpression selectExpression)
        {
            if (selectExpression.Projection.Any())
            {
                if (selectExpression.Projection is IList<ProjectionExpression> projection)
                {
                    for (var i = 0; i < projection.Count; i++)
                    {
                        // Only parameters with IsDetach set are taken out; other projection items
                        // are left for base rendering. If Projection is not an IList, nothing is
                        // removed.
                        if (projection[i].Expression is ExtSqlParameterExpression parameterExpression && parameterExpression.IsDetach == true)
                        {
                            // The parameter is visited before removal so it is still added to the
                            // command, even though it produces no column.
                            VisitExtSqlParameterExpression(parameterExpression);
                            projection.RemoveAt(i);
                            // Stepping back keeps the item that moved into slot i from being
                            // skipped. For example, detached items at 0 and 1 are both removed.
                            i--;
                        }
                    }
                }
            }


            // The projection list has already been changed in place before this call, so the base
            // class renders only the items that remain.
            return base.VisitSelect(selectExpression);
        }
    }
}
