/*
 * Loads, deletes, updates and test-runs a tree-shaped data spec: a root entity plus source,
 * relation and field child rows linked to it through Owner. Loading fills the three child lists
 * with separate queries. Deletion and update go through the repository's RemoveRange, UpdateRange,
 * Update and AddRangeAsync helpers and call no save here. Update diffs each incoming child list
 * against the ids stored for the owner and keeps the matching summary row's name in step. The
 * check runs the spec's query limited to one row, restores the query afterwards, and returns error
 * text or null.
 */
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace Renvevio.Repository
{
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        /// <summary>
        /// Returns null when no root row has the id. Sources and relations come back ordered by Id,
        /// columns by Seq, which UpdateTreeEntityAsync rewrites to match list order.
        /// </summary>
        public async Task<DataSpecTreeEntity> GetTreeEntityAsync(int id, bool tracking)
        {
            var entity = await EntityQuery<DataSpecTreeEntity>(tracking).FirstOrDefaultAsync(e => e.Id == id);
            if (entity != null)
            {
                entity.Sources = await EntityQuery<DataSpecTreeSourceEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Id).ToListAsync();

                entity.Relations = await EntityQuery<DataSpecTreeRelationEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Id).ToListAsync();

                entity.Columns = await EntityQuery<DataSpecTreeFieldEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync();
            }
            return entity;
        }

        public async Task DeleteTreeEntityAsync(DataSpecTreeEntity entity)
        {
            // The summary rows are projected to bare objects holding only Id, so they are removed
            // by key without loading their other columns.
            var summary = CurrentContext.Set<DataSpecSummaryEntity>().Where(p => p.SpecId == entity.Id && p.Type == entity.Type).Select(s => new DataSpecSummaryEntity { Id = s.Id });
            RemoveRange(summary);
            RemoveRange(entity.Sources);
            RemoveRange(entity.Relations);
            RemoveRange(entity.Columns);
            RemoveRange(new[] { entity });

            _logger.LogInformation($"remove 1 entity {typeof(DataSpecTreeEntity)} ,identity =  {entity.Id}");
            // The method awaits nothing else; the completed task only satisfies the async
            // signature.
            await Task.CompletedTask;
        }

        public async Task UpdateTreeEntityAsync(DataSpecTreeEntity entity)
        {
            // Seq is renumbered from the caller's list order, e.g. three columns get 0, 1, 2, so
            // the next load returns them in this order.
            int seq = 0;
            foreach (var item in entity.Columns)
            {
                item.Seq = seq++;
            }
            //处理名称修改
            var summary = await CurrentContext.Set<DataSpecSummaryEntity>().Where(p => p.SpecId == entity.Id && p.Type == entity.Type).FirstOrDefaultAsync();      
            // Expects a summary row for this spec id and type to exist; only a changed name
            // triggers an update of it.
            if (summary.Name != entity.Name)
            {
                summary.Name = entity.Name;
                Update(summary);
            }
           
            //计数新增项
            var nextId = entity.Columns.Count(e => e.Id == 0) +
                entity.Sources.Count(e => e.Id == 0) +
                entity.Relations.Count(e => e.Id == 0);
            // Counts every child with Id 0 across all three lists, e.g. 2 new columns and 1 new
            // source give 3, and one generator hands out ids to all of them in turn.
            var generator = CreateGenerator<DataSpecTreeEntity>(nextId);

            var originColumns = await CurrentContext.Set<DataSpecTreeFieldEntity>()
                .Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();

            // Stored ids missing from the incoming non-zero ids are removed through key-only
            // stubs, e.g. stored {5,6,7} and incoming {5,7,0} removes 6.
            var deleteColumns = originColumns.Except(entity.Columns.Where(e => e.Id != 0).Select(e => e.Id).ToList());
            RemoveRange(deleteColumns.Select(id => new DataSpecTreeFieldEntity { Id = id }));

            // Only items whose Id is already stored for this owner are updated; items with Id 0
            // are handled as new below.
            var updateColumns = entity.Columns.Where(e => originColumns.Contains(e.Id)).ToList();
            UpdateRange(updateColumns);


            var createColumns = entity.Columns.Where(e => e.Id == 0).ToList();
            if (createColumns.Any())
            {
                // All is used only for its side effect; the lambda returns true so every item gets
                // a generated Id and the root's Owner before being added.
                createColumns.All(e => { e.Id = generator.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(createColumns);
            }

            // Sources follow the same remove, update and create steps as columns, sharing the same
            // id generator.
            var originSources = await CurrentContext.Set<DataSpecTreeSourceEntity>()
                .Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();

            var deleteSources = originSources.Except(entity.Sources.Where(e => e.Id != 0).Select(e => e.Id).ToList());
            RemoveRange(deleteSources.Select(id => new DataSpecTreeSourceEntity { Id = id }));

            var updateSources = entity.Sources.Where(e => originSources.Contains(e.Id)).ToList();
            UpdateRange(updateSources);

            var createSources = entity.Sources.Where(e => e.Id == 0).ToList();
            if (createSources.Any())
            {
                createSources.All(e => { e.Id = generator.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(createSources);
            }

            // Relations repeat the same diff, drawing the last ids from the generator.
            var originRelations = await CurrentContext.Set<DataSpecTreeRelationEntity>()
               .Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();

            var deleteRelations = originRelations.Except(entity.Relations.Where(e => e.Id != 0).Select(e => e.Id).ToList());
            RemoveRange(deleteRelations.Select(id => new DataSpecTreeRelationEntity { Id = id }));

            var updateRelations = entity.Relations.Where(e => originRelations.Contains(e.Id)).ToList();
            UpdateRange(updateRelations);

            var createRelations = entity.Relations.Where(e => e.Id == 0).ToList();
            if (createRelations.Any())
            {
                createRelations.All(e => { e.Id = generator.Next(); e.Owner = entity.Id; return true; });
                await AddRangeAsync(createRelations);
            }
            // The root is updated after its children, with CreateUser and CreateDate excluded so
            // their stored values are kept.
            var entry = Update(entity);
            entry.Property(e => e.CreateUser).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;
        }
        public async Task<string> CheckTreeEntityAstCommandAsync(DataSpecTreeEntity entity, UserContext profile)
        {
            // Expects the package's query to be a select statement whose query expression is a
            // query specification.
            var ast = entity.AstPackage();
            var statement = ast.Query as SelectStatement;
            var query = statement.QueryExpression as QuerySpecification;
            var oldPagination = query.OffsetClause;
            var oldOrderBy = query.OrderByClause;
            //add orderby anyway
            query.OrderByClause = new OrderByClause { OrderByElements = new List<ExpressionWithSortOrder> { new ExpressionWithSortOrder { Expression = new IntegerLiteral { Value = "1" } } } };
            query.OffsetClause = new OffsetClause
            {
                //offset 0 rows fetch next 1 rows only
                OffsetExpression = new IntegerLiteral
                {
                    Value = "0"
                },
                FetchExpression = new IntegerLiteral
                {
                    Value = "1"
                }
            };
            // The expression context attached to the entity supplies the translator state, command
            // builder and parameter values.
            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, nameof(expContext));
            string error = null;
            try
            {
                _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);
                var command = expContext.RelationalCommandBuilder.Build();
                // Every command parameter name is mapped to the context's ParameterValueProvider
                // object.
                using var dataReader = await command.ExecuteReaderAsync(DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider)));
                // Reading a single row is enough to surface execution errors.
                await dataReader.ReadAsync();
            }
            catch (Exception ex)
            {
                // Any failure becomes a localized message carrying the exception text; a null
                // return means the query ran.
                error = _localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }
            finally
            {
                //clean up
                query.OrderByClause = oldOrderBy;
                // Restoring both clauses in finally leaves the spec's query unchanged whether or
                // not the test run failed.
                query.OffsetClause = oldPagination;
            }

            return error;
        }
    }
}
