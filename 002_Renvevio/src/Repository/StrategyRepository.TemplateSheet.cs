/*
 * Builds the label list and header for a strategy chart's first configured column. It loads the
 * chart's source sheets with trimmed field sets and uses them as the model of an SQL syntax-tree
 * context. It then forces the chart's stored query to return distinct rows with a default
 * ascending sort, translates it into a relational command, runs it into a DataTable, and collects
 * that column's non-null values. The result is an ExpandoObject with data and header lists;
 * failures inside the execution block are logged and leave those lists as they stood.
 */
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Options;

namespace Renvevio.Repository
{
    internal partial class StrategyRepository : RepositoryBase, IStrategyRepository
    {
        //Templates
        public async Task<dynamic> GetTemplateSheet(StrategyChartEntity entity)
        {
            // Ids of every source table of the chart, used below to select which sheets are
            // loaded.
            List<int> tables = entity.Sources.Select(e => e.TableId).ToList();

            // Projection that loads only these sheet members, so the query does not fetch whole
            // sheet rows.
            var mapFirstSelection =
                (Expression<Func<DataSheetEntity, DataSheetEntity>>)(e =>
                     new DataSheetEntity
                     {
                         Id = e.Id,
                         Owner = e.Owner,
                         Type = e.Type,
                         TableName = e.TableName,
                         Name = e.Name
                     }
                    );
            // Projection for each sheet's fields, keeping the type, column and normalized id the
            // translator may need.
            var mapSecondSelection =
                (Expression<Func<DataFieldEntity, DataFieldEntity>>)(e =>
                     new DataFieldEntity
                     {
                         Id = e.Id,
                         Owner = e.Owner,
                         BaseType = e.BaseType,
                         Column = e.Column,
                         Name = e.Name,
                         NormalizedId = e.NormalizedId
                     }
                    );
            // Only sheets whose Id appears among the source table ids are returned, each with
            // fields shaped by the second projection.
            IList<DataSheetEntity> sheets = 
                await GetTemplateSheetAndFields(e => tables.Contains(e.Id), 
                mapFirstSelection, mapSecondSelection, true);

            ExpressionContext expContext = _sqlAbstractSyntaxTree
                .CreateContext()
                .WithModel(sheets)
                .WithOption(new ExpressionContextOption(false, false, true));

            // Expects the stored query to be a SelectStatement whose body is a QuerySpecification,
            // and edits that tree in place.
            var query = (((NotificationEntityBase)entity).AstPackage().Query as SelectStatement).QueryExpression as QuerySpecification;

            var data = new DataTable();
            List<object> columns = new();

            // Distinct rows let the label list below come out without repeated values.
            query.UniqueRowFilter = UniqueRowFilter.Distinct;
            // Only applies when the query has no ORDER BY. It then sorts ascending by the first
            // select element that has a column alias, and First throws if none has one.
            query.OrderByClause ??= new OrderByClause
            {
                OrderByElements = new List<ExpressionWithSortOrder>() {
                        new ExpressionWithSortOrder{
                             SortOrder = SortOrder.Ascending,
                             Expression = new ColumnReferenceExpression
                             {
                                 This = false,
                                 TableId = 0,
                                 ColumnId = 0,
                                 MultiPartIdentifier = new MultiPartIdentifier
                                 {
                                     Identifiers =
                                     {
                                         ((SelectScalarExpression)query.SelectElements
                                         .First(e => ((SelectScalarExpression)e).ColumnName != null))
                                         .ColumnName.Identifier
                                     }
                                 }
                             }
                        }
                    }
            };
            // Translation fills the context's RelationalCommandBuilder, so it must run before
            // Build below.
            _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);

            List<object> labels = new();

            try
            {
                IRelationalCommand command = expContext.RelationalCommandBuilder.Build();

                // Each command parameter gets its value from the context by invariant name.
                RelationalCommandParameterObject cmdParam = DbContextProvider
                                .CreateParameterObject(command.Parameters
                                .ToDictionary(e => e.InvariantName, expContext.GetParameterValue));

                using (RelationalDataReader reader = await command.ExecuteReaderAsync(cmdParam))
                {
                    // DataTable.Load names the columns after the result set's column names, and
                    // these are matched against column id strings below.
                    data.Load(reader.DbDataReader);
                }

                // The first configured column's id, as a string, is the name expected on the
                // result column.
                string columnId = entity.Columns.First().Id.ToString();

                // Null cells are dropped and duplicates removed. For example, values 5, null, 5, 7
                // give the labels 5 and 7.
                labels = data.AsEnumerable()
                             .Where(e => !e.IsNull(columnId))
                             .Select(e => e[columnId]).Distinct().ToList();

                List<string> hiddenIds = new();
                List<string> notVisibleIds = new();
                foreach (DataColumn column in data.Columns)
                {
                    // Only the result column named after the first column's id gets a header
                    // entry.
                    if (column.ColumnName == columnId)
                    {
                        dynamic eo = new ExpandoObject();
                        // hide is null when no configured column has a matching id.
                        eo.hide = entity.Columns.FirstOrDefault(e => e.Id.ToString() == column.ColumnName)?.Hidden;
                        Type type = column.DataType;

                        // Types are mapped to codes: double, decimal, short, int and long give 3,
                        // DateTime gives 4, and anything else gives 1. For example, a float column
                        // gets 1.
                        if (type == typeof(double) ||
                            type == typeof(decimal) ||
                            type == typeof(short) ||
                            type == typeof(int) ||
                            type == typeof(long))
                            eo.baseType = 3;
                        else if (type == typeof(DateTime))
                            eo.baseType = 4;
                        else
                            eo.baseType = 1;

                        eo.name = entity.Columns.FirstOrDefault(e => e.Id.ToString() == column.ColumnName)?.Name;
                        eo.column = column.ColumnName;

                        columns.Add(eo);
                    }
                }

                foreach (var header in columns)
                {
                    if (hiddenIds.Contains(((dynamic)header).column))
                        ((dynamic)header).baseType = 5;

                    if (notVisibleIds.Contains(((dynamic)header).column))
                        ((dynamic)header).baseType = 6;
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to execute single strategy datalist command");
            }

            // data holds the labels and header holds the column descriptors. Both stay empty if
            // the query failed before they were filled.
            dynamic obj = new ExpandoObject();
            obj.data = labels;
            obj.header = columns;

            return obj;
        }

    }
}
