/*
 * Loads, runs, compresses and reverse-translates strategy chart definitions held in the data
 * context. A chart is read with its data sources, and then the columns, tables, relations and sort
 * orders of all its sources are fetched with one query per kind and grouped by owner id in memory.
 * Output translates the parsed select of each source through one shared context, so every
 * statement lands in a single command, and each result set becomes a table in a DataSet.
 * Compression turns parsed query, filter, column and relation trees into binary XML for storage.
 * Reverse update goes the other way and rebuilds raw text from those trees once the translator has
 * the sheets to resolve names against.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Options;

namespace Renvevio.Repository
    {
    internal partial class StrategyRepository : RepositoryBase, IStrategyRepository
        {
        #region Construct

        /// <summary>
        /// The logger and context provider go to the base class; the other services are kept in
        /// fields for the methods of this class.
        /// </summary>
        public StrategyRepository(ILogger<StrategyRepository> logger, IDbContextProvider provider, ISqlAbstractSyntaxTree sqlAbstractSyntaxTree, ISqlExpressionBuilder sqlExpressionBuilder, IInnerService<ISqlGeneratorFactory> sqlGeneratorFactory, IStringLocalizer localizer)
            : base(logger, provider)
            {
            _sqlAbstractSyntaxTree = sqlAbstractSyntaxTree;
            _sqlExpressionBuilder = sqlExpressionBuilder;
            _sqlGeneratorFactory = sqlGeneratorFactory;
            _localizer = localizer;
            }


        /// <summary>
        /// Add new strategyEntity
        /// </summary>
        public async Task AddStrategyEntityAsync(StrategyEntity entity)
            {
            // Both the id and the sequence are set before the entity is added.
            entity.Id = await CreateGenerator<StrategyEntity>(1).NextAsync();
            // Seq is one past the highest stored Seq among entities with the same owner. The int?
            // cast makes MaxAsync yield null instead of throwing when there are no rows, so the
            // first entity gets -1 + 1 = 0, and existing values 0, 1 and 4 give 5.
            entity.Seq = (await CurrentContext.Set<StrategyEntity>().Where(e => e.Owner == entity.Owner).MaxAsync(e => (int?)e.Seq) ?? -1) + 1;
            Add(entity);
            }


        /// <summary>
        /// Get strategy chart data entity
        /// </summary>
        public async Task<StrategyChartEntity> GetStrategyChartEntityAsync(Expression<Func<StrategyChartEntity, bool>> predicate)
            {
            // Only the first match is read, and it is read untracked, so changes to the result are
            // not saved by the context; no match returns null.
            var strategyChartEntity = await CurrentContext.Set<StrategyChartEntity>()
                .AsNoTracking()
                .Where(predicate)
                .FirstOrDefaultAsync();
            if (strategyChartEntity == null) return null;
            strategyChartEntity.DataSources = await CurrentContext.Set<StrategyChartSourceEntity>()
                .AsNoTracking().Where(e => e.Owner == strategyChartEntity.Id)
                .ToListAsync();
            // With no data sources the four child queries are skipped, and DataSources stays an
            // empty list.
            if (strategyChartEntity.DataSources.Any())
                {
                var dataSourceIds = strategyChartEntity.DataSources.Select(e => e.Id);
                // Each child kind is loaded with one query over all source ids, rather than one
                // query per source.
                var columns = await CurrentContext.Set<StrategyChartSourceFieldEntity>()
                    .AsNoTracking().Where(e => dataSourceIds.Contains(e.Owner))
                    .ToListAsync();
                var tables = await CurrentContext.Set<StrategyChartSourceTableEntity>()
                    .AsNoTracking().Where(e => dataSourceIds.Contains(e.Owner))
                    .ToListAsync();
                var relations = await CurrentContext.Set<StrategyChartSourceRelationEntity>()
                    .AsNoTracking().Where(e => dataSourceIds.Contains(e.Owner))
                    .ToListAsync();
                var sortOrders = await CurrentContext.Set<StrategyChartSourceSortOrderEntity>()
                    .AsNoTracking().Where(e => dataSourceIds.Contains(e.Owner))
                    .ToListAsync();
                // Grouping by Owner gives each source its own list, which is empty when nothing
                // matched.
                foreach (var dataSource in strategyChartEntity.DataSources)
                    {
                    dataSource.Columns = columns.Where(e => e.Owner == dataSource.Id).ToList();
                    dataSource.Sources = tables.Where(e => e.Owner == dataSource.Id).ToList();
                    dataSource.Relations = relations.Where(e => e.Owner == dataSource.Id).ToList();
                    dataSource.SortOrders = sortOrders.Where(e => e.Owner == dataSource.Id).ToList();
                    }
                }
            return strategyChartEntity;
            }


        /// <summary>
        /// Execute strategy chart sql query
        /// </summary>
        public async Task<DataSet> GetStrategyChartOutputAsync(StrategyChartEntity entity, UserContext profile)
            {
            // These are the table ids used by any source; duplicates do not matter because the
            // list only feeds Contains.
            var limit = entity.DataSources.SelectMany(e => e.Sources).Select(e => e.TableId).ToList();
            // The projections fill only the listed properties of each sheet and field.
            Expression<Func<DataSheetEntity, DataSheetEntity>> tableSelector = e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name };
            Expression<Func<DataFieldEntity, DataFieldEntity>> columnSelector = e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name, NormalizedId = e.NormalizedId };
            var templateSheets = await GetTemplateSheetAndFields(e => limit.Contains(e.Id), tableSelector, columnSelector, true);
            // One context serves all sources, so each translation appends to the same command
            // builder.
            var expContext = _sqlAbstractSyntaxTree.CreateContext().WithModel(templateSheets).WithOption(new ExpressionContextOption(false, false, true));
            foreach (var source in entity.DataSources)
                {
                // The as casts give null when the parsed query is not a SelectStatement or its
                // body is not a QuerySpecification, and those values are passed to Check.NotNull.
                var select = source.AstPackage().Query as SelectStatement;
                Check.NotNull(select, nameof(select));
                var query = select.QueryExpression as QuerySpecification;
                Check.NotNull(query, nameof(query));
                _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);
                // The terminator and newline after each statement keep the statements apart in one
                // batch; without them the next statement would run on from the previous one.
                expContext.RelationalCommandBuilder.Append(expContext.RuntimeSqlGenerationHelper.StatementTerminator).AppendLine();
                }
            var dataSet = new DataSet();
            // Any failure while building, running or reading the command is logged as a warning,
            // and the DataSet is returned as it stands, empty or holding the tables loaded before
            // the failure.
            try
                {
                var relationalCommand = expContext.RelationalCommandBuilder.Build();
                var parameterObject = DbContextProvider.CreateParameterObject(relationalCommand.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                using var dataReader = await relationalCommand.ExecuteReaderAsync(parameterObject);
                // DataTable.Load consumes one result set, moves the reader to the next one, and
                // closes the reader after the last, so two sources yield two tables before
                // IsClosed ends the loop.
                do
                    {
                    var dataTable = new DataTable();
                    dataTable.Load(dataReader.DbDataReader);
                    dataSet.Tables.Add(dataTable);
                    }
                while (!dataReader.DbDataReader.IsClosed);
                }
            catch (Exception exception)
                {
                _logger.LogWarning(exception, "Failed to execute strategy chart command");
                }
            return dataSet;
            }


        /// <summary>
        /// Compress all translated object from entity for storage
        /// </summary>
        public async Task CompressEntityAsync(StrategyChartSourceEntity entity)
            {
            // lastMillisecond is never updated, so each logged time counts from the start of the
            // method, not from the previous step.
            var stopWatch = Stopwatch.StartNew();
            var lastMillisecond = stopWatch.ElapsedMilliseconds;
            // Reference fields are extracted only when the query is a SqlFragment; otherwise
            // ReferenceFields keeps its current value.
            if (entity.AstPackage().Query is SqlFragment fragment)
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(fragment);
            if (entity.AstPackage().Query is SqlStatement statement)
                {
                // The statement is wrapped in a StatementList before compression.
                var statementList = new StatementList();
                statementList.Statements.Add(entity.AstPackage().Query as SqlStatement);
                entity.AstQuery = _sqlAbstractSyntaxTree.CompressToXmlBinary(statementList);
                var thisMillisecond = stopWatch.ElapsedMilliseconds - lastMillisecond;
                _logger.LogInformation($"Compress query object finished, timecost=[{thisMillisecond}ms]");
                }
            // A filter is stored when either clause is present. The explicit casts pass a null
            // clause through but throw if a clause is not a BooleanExpression.
            if (entity.AstPackage().Where != null || entity.AstPackage().Having != null)
                {
                var sqlExpressions = new SqlExpressions {
                    Where = (BooleanExpression)entity.AstPackage().Where,
                    Having = (BooleanExpression)entity.AstPackage().Having,
                    };
                entity.AstFilter = _sqlAbstractSyntaxTree.CompressToXmlBinary(sqlExpressions);
                var thisMillisecond = stopWatch.ElapsedMilliseconds - lastMillisecond;
                _logger.LogInformation($"Compress filter object finished, timecost=[{thisMillisecond}ms]");
                }
            if (entity.Columns != null)
                {
                // Only columns whose expression is a SqlFragment are compressed; other columns
                // keep their existing AstExpression.
                foreach (var column in entity.Columns.Where(e => e.AstPackage().Expression is SqlFragment))
                    {
                    var sqlExpressions = new SqlExpressions {
                        Fragment = column.AstPackage().Expression as SqlFragment
                        };
                    column.AstExpression = _sqlAbstractSyntaxTree.CompressToXmlBinary(sqlExpressions);
                    }
                var thisMillisecond = stopWatch.ElapsedMilliseconds - lastMillisecond;
                _logger.LogInformation($"Compress columns object finished, timecost=[{thisMillisecond}ms]");
                }
            if (entity.Relations != null)
                {
                // Only relations whose condition is a BooleanExpression are compressed; other
                // relations keep their AstCondition.
                foreach (var relation in entity.Relations.Where(e => e.AstPackage().Condition is BooleanExpression))
                    {
                    var sqlExpressions = new SqlExpressions {
                        Where = relation.AstPackage().Condition as BooleanExpression
                        };
                    relation.AstCondition = _sqlAbstractSyntaxTree.CompressToXmlBinary(sqlExpressions);
                    }
                var thisMillisecond = stopWatch.ElapsedMilliseconds - lastMillisecond;
                _logger.LogInformation($"Compress relation object finished, timecost=[{thisMillisecond}ms]");
                }
            // All the work above is synchronous, so the returned task is already complete.
            await Task.CompletedTask;
            }


        /// <summary>
        /// Reverse update raw content from entity by reflection
        /// </summary>
        public async Task ReverseUpdateEntityAsync(StrategyChartSourceEntity entity, IExpressionTreeReverseTranslator translator)
            {
            // Sheets are first resolved from the entity's reference fields, passed as a
            // one-element array.
            var dataSheets = await GetSheetAndFieldsAsync(new[] { entity.ReferenceFields });
            // When none resolve, the template sheets of the tables listed in Sources are loaded
            // instead, with the same projections used for chart output.
            if (!dataSheets.Any())
                {
                var limit = entity.Sources.Select(e => e.TableId).ToList();
                Expression<Func<DataSheetEntity, DataSheetEntity>> tableSelector = e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name };
                Expression<Func<DataFieldEntity, DataFieldEntity>> columnSelector = e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name, NormalizedId = e.NormalizedId };
                dataSheets = await GetTemplateSheetAndFieldsAsync(e => limit.Contains(e.Id), tableSelector, columnSelector, true);
                }
            // The translator needs the sheets before any Translate call resolves names.
            translator.DataSheets = dataSheets;
            if (entity.AstPackage().Where != null || entity.AstPackage().Having != null)
                {
                // Both clauses are translated even when only one is present.
                var where = translator.Translate(entity.AstPackage().Where);
                var having = translator.Translate(entity.AstPackage().Having);
                // When HAVING text exists, RawFilter is WHERE text, then HavingFragment, then
                // HAVING text, even if the WHERE text is empty. WHERE text alone is stored as it
                // is, and when both are empty RawFilter is left unchanged.
                if (!string.IsNullOrEmpty(having))
                    {
                    entity.RawFilter = where + translator.HavingFragment + having;
                    }
                else if (!string.IsNullOrEmpty(where))
                    {
                    entity.RawFilter = where;
                    }
                }
            // Columns and Relations must be non-null here, since they are enumerated without a
            // check.
            foreach (var column in entity.Columns)
                {
                // Only columns held as SelectScalarExpression get a new RawExpression; the others
                // keep their current value.
                if (column.AstPackage().Expression is SelectScalarExpression scalar)
                    {
                    column.RawExpression = translator.Translate(scalar.Expression);
                    }
                }
            foreach (var relation in entity.Relations)
                {
                if (relation.AstPackage().Condition is BooleanExpression condition)
                    {
                    relation.RawCondition = translator.Translate(condition);
                    }
                }
            // Table names are synced only after the sheets are settled, using the same sheets the
            // translator used.
            SyncUpdateTableName(dataSheets, entity.Sources, entity.Relations);
            }


        /// <summary>
        /// Strip html label on each entity.
        /// </summary>
        public void FormatEntityOutput(StrategyChartSourceEntity entity)
            {
            entity.RawFilter = RemoveHtmlLabel(entity.RawFilter);
            if (entity.Relations?.Any() == true)
                {
                // All serves as a loop here: the lambda always returns true, so every relation is
                // visited and stripped.
                entity.Relations.All(e =>
                    {
                    e.RawCondition = RemoveHtmlLabel(e.RawCondition);
                    return true;
                    });
                }
            if (entity.Columns?.Any() == true)
                {
                // Columns are stripped the same way, and a null or empty list is skipped.
                entity.Columns.All(e =>
                    {
                    e.RawExpression = RemoveHtmlLabel(e.RawExpression);
                    return true;
                    });
                }
            }


        #endregion
        }
    }
