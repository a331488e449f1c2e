/*
 * Handles the database side of views: deleting a view or combined view entity together with the
 * data sheet, template and field rows tied to it, reading one page of a data sheet into a
 * DataTable, dropping and recreating a database view from an entity's query tree, dropping a view
 * by name, and collecting renames so stored references can be rewritten. Both create methods
 * follow the same order: build the query, configure the entity's ExpressionContext, drop any
 * existing view, then append CREATE VIEW and translate the query into the same command builder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Zennemex.Renvevio.Sql.Ast;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Options;
using Renvevio.Request;

#nullable disable
namespace Renvevio.Repository;

internal partial class ViewRepository : RepositoryBase, IViewRepository
{
    /// <summary>
    /// Looks up a data sheet whose Id equals the view's Id. If one exists, it removes that sheet,
    /// the template whose Id is the sheet's Owner, and every field owned by the sheet. It then
    /// removes the view's columns, sources, relations and the view itself. Only the items already
    /// present in the view's collections are removed.
    /// </summary>
    public async Task DeleteViewAsync(ViewEntity entity)
    {
        // Projecting to Id and Owner yields a stub entity; Owner is kept because it selects the
        // template to delete.
        var datasheet = await CurrentContext.Set<DataSheetEntity>()
                                            .Where(e => e.Id == entity.Id)
                                            .Select(e => new DataSheetEntity { Id = e.Id, Owner = e.Owner })
                                            .FirstOrDefaultAsync();
        if (datasheet is not null)
        {
            // These are deferred LINQ queries; they run only when the projected stubs are
            // enumerated for removal.
            var tmplst = CurrentContext.Set<TemplateEntity>().Where(e => e.Id == datasheet.Owner);
            var colst = CurrentContext.Set<DataFieldEntity>().Where(e => e.Owner == datasheet.Id);
            RemoveRange(datasheet);
            RemoveRange(tmplst.Select(e => new TemplateEntity { Id = e.Id }));
            RemoveRange(colst.Select(e => new DataFieldEntity { Id = e.Id }));
        }

        RemoveRange(entity.Columns);
        RemoveRange(entity.Sources);
        RemoveRange(entity.Relations);
        Remove(entity);

        _logger.LogInformation($"delete 1 entity {typeof(ViewEntity)},identity = {entity.Id}");
    }

    /// <summary>
    /// Follows the same sheet, template and field cleanup as DeleteViewAsync. It also removes
    /// Fills, and for each child view its columns, sources and relations, before removing the child
    /// views and then the combined view.
    /// </summary>
    public async Task DeleteCombineViewAsync(ViewCombineEntity entity)
    {
        var datasheet = await CurrentContext.Set<DataSheetEntity>()
                                            .Where(e => e.Id == entity.Id)
                                            .Select(e => new DataSheetEntity { Id = e.Id, Owner = e.Owner })
                                            .FirstOrDefaultAsync();
        if (datasheet is not null)
        {
            var tmplst = CurrentContext.Set<TemplateEntity>().Where(e => e.Id == datasheet.Owner);
            var colst = CurrentContext.Set<DataFieldEntity>().Where(e => e.Owner == datasheet.Id);
            RemoveRange(datasheet);
            RemoveRange(tmplst.Select(e => new TemplateEntity { Id = e.Id }));
            RemoveRange(colst.Select(e => new DataFieldEntity { Id = e.Id }));
        }

        RemoveRange(entity.Columns);
        RemoveRange(entity.Sources);
        RemoveRange(entity.Fills);
        // Child rows of each nested view are removed before the nested views themselves in the
        // next step.
        foreach (var v in entity.Views)
        {
            RemoveRange(v.Columns);
            RemoveRange(v.Sources);
            RemoveRange(v.Relations);
        }
        RemoveRange(entity.Views);
        Remove(entity);

        _logger.LogInformation($"delete 1 entity {typeof(ViewCombineEntity)},identity = {entity.Id}");
    }

    /// <summary>
    /// Returns an empty DataTable when no data sheet has the given id. Otherwise it loads the
    /// sheet's fields ordered by Seq, builds a select over them, applies filters only when
    /// request.Filters is set, pages the result, runs it, and passes the raw table through a
    /// converter built from the projection and field names.
    /// </summary>
    public async Task<DataTable> GetDataPreviewAsync(int id, ViewPagingRequest request)
    {
        var datasheet = await CurrentContext.Set<DataSheetEntity>()
                                            .AsNoTracking()
                                            .Where(e => e.Id == id)
                                            .Select(e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName })
                                            .FirstOrDefaultAsync();
        var dt = new DataTable();
        if (datasheet is null)
            return dt;
        var children = await CurrentContext.Set<DataFieldEntity>()
                                           .AsNoTracking()
                                           .Where(e => e.Owner == id)
                                           .OrderBy(e => e.Seq)
                                           .Select(e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, Name = e.Name, Column = e.Column })
                                           .ToListAsync();
        datasheet.Children = children;
        var select = _sqlExpressionBuilder.SelectRows(datasheet, null, out var context);
        if (request.Filters is not null)
        {
            BuildAdvancedFilter(select, context, datasheet, request);
        }
        // Clamps paging input. PageSize 20 and PageIndex 3 give size 20, offset 40. PageSize 0
        // becomes 1, and PageIndex 0 or 1 gives offset 0 instead of a negative value.
        var size = Math.Max(1, request.PageSize);
        var offset = Math.Max(0, (request.PageIndex - 1) * size);
        _sqlExpressionBuilder.BuildSelectPagination(select, size, offset);
        var querygenerator = _sqlGeneratorFactory.Service.CreateExtQueryGenerator();

        select.InjectDetachParameters();
        var cmd = querygenerator.GetCommand(select.SelectExpression);
        // The parameter values gathered on the select become the argument object for the reader.
        var args = DbContextProvider.CreateParameterObject(select.ParameterValues);
        using (var reader = await cmd.ExecuteReaderAsync(args))
        {
            dt.Load(reader.DbDataReader);
        }
        var ss = select.SelectExpression.Projection.Select(e => e.Expression).ToList();
        // ToDictionary throws if two fields share an Id; the map gives the converter each field's
        // display Name by Id.
        var expects = children.ToDictionary(e => e.Id, e => e.Name);
        var converter = CreateDataConverter(ss, expects);
        return (DataTable)converter.Convert(dt);
    }

    /// <summary>
    /// Each column is aliased by a normalized name built from the DataView sheet type and the field
    /// Id. The query must be a QuerySpecification, and the entity must carry an ExpressionContext.
    /// Otherwise Check.NotNull stops the method before any database change.
    /// </summary>
    public async Task CreateViewTableAsync(ViewEntity entity, object profile)
    {
        var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
        var helper = DbContextProvider.RuntimeSqlGenerationHelper;
        Func<ViewFieldEntity, string> alias = f => nameGenerator.GenerateNormalizedColumnName((int)DataSheetType.DataView, f.Id);
        var select = _sqlAbstractSyntaxTree.BuildQueryExpression(entity, alias);
        Check.NotNull(select, nameof(select));
        var query = select.QueryExpression as QuerySpecification;
        Check.NotNull(query, nameof(query));
        var expContext = entity.Attribute<ExpressionContext>();
        Check.NotNull(expContext, nameof(expContext));
        // The GROUP BY clause is generated from the query itself before translation. The
        // combined-view overload skips this step.
        query.GroupByClause = _sqlAbstractSyntaxTree.GenerateGroupby(query);
        expContext.Reset();
        expContext.WithOption(new ExpressionContextOption(true, false, true))
                  .WithTranslatorPlugin(new ExpressionSystemLiteralTranslator());
        // An existing view is dropped with its own command run directly on the database,
        // separately from the later CREATE VIEW.
        if (await _metaDatabase.Service.HasViewAsync(DbContextProvider, entity.Name))//Alter view
        {
            var builder = DbContextProvider.Context.GetService<IRelationalCommandBuilderFactory>().Create();
            DbContextProvider.Context.GetService<IConcreteSqlBuilder>().BuildSafeDeleteViewCommand(DbContextProvider, new[] { entity.Name }, builder);
            var c = builder.Build();
            _ = await CurrentContext.Database.ExecuteSqlRawAsync(c.CommandText);
        }

        // The header is appended to the context's command builder first, so the translated query
        // that follows becomes the view body.
        expContext.RelationalCommandBuilder.Append("CREATE VIEW ")
                                           .Append(helper.DelimitIdentifier(entity.Name))
                                           .Append(" AS ")
                                           .AppendLine();
        _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);
        // Only building and running the CREATE VIEW command is caught; a failure is logged as a
        // warning and rethrown to the caller. The
        // drop above runs outside this block, so after a failed create the old view is already
        // gone.
        try
        {
            var cmd = expContext.RelationalCommandBuilder.Build();
            // Each command parameter, keyed by its invariant name, is bound to the same
            // ParameterValueProvider object of the context.
            var param = DbContextProvider.CreateParameterObject(cmd.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider!));
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Create|Alter View command " + cmd.CommandText);
            }
            _ = await cmd.ExecuteNonQueryAsync(param);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Create|Alter view " + entity.Name + " failed ");
            throw;
        }
    }

    /// <summary>
    /// Mirrors the single-view overload for a combined view. The query must be a
    /// BinaryQueryExpression, and no GROUP BY is generated.
    /// </summary>
    public async Task CreateViewTableAsync(ViewCombineEntity entity, object profile)
    {
        var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
        var helper = DbContextProvider.RuntimeSqlGenerationHelper;
        Func<ViewCombineFieldEntity, string> alias = f => nameGenerator.GenerateNormalizedColumnName((int)DataSheetType.DataView, f.Id);
        var select = _sqlAbstractSyntaxTree.BuildQueryExpression(entity, alias);
        Check.NotNull(select, nameof(select));
        var query = select.QueryExpression as BinaryQueryExpression;
        Check.NotNull(query, nameof(query));
        var expContext = entity.Attribute<ExpressionContext>();
        Check.NotNull(expContext, nameof(expContext));
        expContext.Reset();
        expContext.WithOption(new ExpressionContextOption(true, false, true))
                  .WithTranslatorPlugin(new ExpressionSystemLiteralTranslator());
        if (await _metaDatabase.Service.HasViewAsync(DbContextProvider, entity.Name))//Alter view
        {
            var builder = DbContextProvider.Context.GetService<IRelationalCommandBuilderFactory>().Create();
            DbContextProvider.Context.GetService<IConcreteSqlBuilder>().BuildSafeDeleteViewCommand(DbContextProvider, new[] { entity.Name }, builder);
            var c = builder.Build();
            _ = await CurrentContext.Database.ExecuteSqlRawAsync(c.CommandText);
        }

        expContext.RelationalCommandBuilder.Append("CREATE VIEW ")
                                           .Append(helper.DelimitIdentifier(entity.Name))
                                           .Append(" AS ")
                                           .AppendLine();
        _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);
        // As in the single-view overload, a failure is logged and rethrown after any existing view
        // has already been dropped.
        try
        {
            var cmd = expContext.RelationalCommandBuilder.Build();
            var param = DbContextProvider.CreateParameterObject(cmd.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider!));
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Create|Alter Union View command " + cmd.CommandText);
            }
            _ = await cmd.ExecuteNonQueryAsync(param);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Create|Alter Union view " + entity.Name + " failed ");
            throw;
        }
    }

    /// <summary>
    /// A null or empty name does nothing. The view's existence is checked first, so DROP VIEW only
    /// runs for a view that is present. The name is delimited by the provider's SQL helper.
    /// </summary>
    public async Task DeleteViewTableAsync(string name)
    {
        if (!string.IsNullOrEmpty(name) && await _metaDatabase.Service.HasViewAsync(DbContextProvider, name))
        {
            _ = await CurrentContext.Database.ExecuteSqlRawAsync("DROP VIEW " + DbContextProvider.RuntimeSqlGenerationHelper.DelimitIdentifier(name) + ";");
        }
    }

    /// <summary>
    /// Compares the old and new view and records renames. A sheet rename is recorded when
    /// NativeName changed and TemplateId is positive. A field rename is recorded for each modified
    /// column with a positive Id whose old column has a different Name. For example, column 7
    /// renamed from Qty to Quantity adds one entry that passes 7 as its field argument.
    /// </summary>
    public async Task UpdateTableFieldReferenceAsync(ViewEntity oldEntity, ViewEntity entity)
    {
        var changeList = new List<NameChangeInfo>();
        if (entity.NativeName != oldEntity.NativeName && entity.TemplateId > 0)
        {
            // The sheet-level entry passes 0 where column entries pass the field Id, and the
            // FieldId filters below split the list on that.
            changeList.Add(new NameChangeInfo(entity.TemplateId, entity.Id, 0, entity.NativeName, oldEntity.NativeName, string.Empty, (int)DataSheetType.DataView));
        }
        changeList.AddRange(entity.Columns
            .Where(e => e.Id > 0 && e.RowState == RowState.Modified)
            .Select(field => new { field, source = oldEntity.Columns.FirstOrDefault(e => e.Id == field.Id) })
            .Where(a => a.source != null && a.source.Name != a.field.Name)
            .Select(a => new NameChangeInfo(entity.TemplateId, entity.Id, a.field.Id, a.field.Name, a.source.Name, entity.NativeName, (int)DataSheetType.DataView)));
        // With no renames, no reference lookups are made.
        if (!changeList.Any()) return;
        var dict = await GetChangeRefernceInfo(changeList);
        // The change list is split in two. Sheet renames update sheet name references, and field
        // renames update field name references. Both use the same lookup dictionary and skip
        // entries without a positive SheetId.
        await ReplaceDataSheetNameReference(changeList.Where(e => e.SheetId > 0 && e.FieldId == 0).ToList(), dict);
        await ReplaceDataFieldNameReference(changeList.Where(e => e.SheetId > 0 && e.FieldId > 0).ToList(), dict);
    }
}
