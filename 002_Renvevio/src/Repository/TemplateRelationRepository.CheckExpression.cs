/*
 * Checks that a connection's execution condition can run. It builds SELECT 1 FROM the master sheet
 * WHERE condition, ordered by 1 with OFFSET 0 FETCH 1, then translates it through the connection's
 * expression context and executes it. The context supplies the sheet model, the command builder
 * and the parameter values. Build and execution failures are logged and returned as a localized
 * message instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Logging;

namespace Renvevio.Repository
{
    public partial class TemplateRelationRepository
    {
        /// <summary>
        /// Runs the parsed execution condition of the connection against the template's master
        /// sheet, reading at most one row, to show that it executes. Returns null when it does (or
        /// there is no condition), otherwise the localized error. ParseEntityAsync must have run.
        /// </summary>
        public async Task<string> CheckExpressionAsync(TemplateConnectEntity entity)
        {
            // A missing condition, or one that isn't a boolean expression, counts as passing.
            if (!(entity.AstPackage().Condition is BooleanExpression condition))
            {
                return null;
            }
            var context = entity.Attribute<ExpressionContext>();
            // A null context also leaves master null, so the steps below only run with a context
            // present.
            var master = context?.Model.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);
            if (master == null)
            {
                return Localizer.GetString(LoggingEvents.CheckExpressionFailed, "no master sheet");
            }

            var from = new FromClause();
            from.TableReferences.Add(new TableReferenceExpression { This = true, TableId = master.Id, MultiPartIdentifier = new MultiPartIdentifier() });
            // ORDER BY on the constant 1 gives OFFSET 0 FETCH 1 an ordering without naming a real
            // column. Together they limit the read to one row.
            var query = new QuerySpecification
            {
                FromClause = from,
                WhereClause = new WhereClause { SearchCondition = condition },
                OrderByClause = new OrderByClause
                {
                    OrderByElements = new List<ExpressionWithSortOrder> { new ExpressionWithSortOrder { Expression = new IntegerLiteral { Value = "1" } } }
                },
                OffsetClause = new OffsetClause
                {
                    OffsetExpression = new IntegerLiteral { Value = "0" },
                    FetchExpression = new IntegerLiteral { Value = "1" }
                },
            };
            query.SelectElements.Add(new SelectScalarExpression { Expression = new IntegerLiteral { Value = "1" } });

            // Record id 0: every parameter of the condition takes its value from the context's
            // parameter value provider.
            context.Reset();
            context.WithTranslatorPlugin(new ExpressionVariableTranslator(0));
            // Translation writes the SQL into the context's command builder, which the try block
            // then builds. So translation must run after the plugin is added and before the build.
            SqlAbstractSyntaxTree.Translator.Translate(query, context);
            try
            {
                var command = context.RelationalCommandBuilder.Build();
                // Each command parameter is keyed by its invariant name, and all of them map to
                // the same ParameterValueProvider object.
                var parameters = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(
                    e => ((IRelationalParameter)e).InvariantName, e => (object)context.ParameterValueProvider));
                using var reader = await command.ExecuteReaderAsync(parameters);
                // One read is enough to make the condition execute. An empty result still counts
                // as success and returns null.
                await reader.ReadAsync();
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Check of connection {id} condition failed", entity.Id);
                return Localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }
        }
    }
}
