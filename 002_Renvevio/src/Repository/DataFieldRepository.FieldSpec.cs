/*
 * Handles a data field's specification settings: removing template specification rows, and turning
 * filter and run-condition text into checked boolean syntax trees, stored blobs and back into
 * text. ParseEntityAsync parses and resolves the text into SpecFilterObject and SpecConditonObject
 * against a model of sheets and fields. CompressEntityAsync reads those objects to fill the stored
 * blob columns, and DecompressEntityAsync rebuilds them from the blobs.
 * ReverseFieldSpecEntityAsync needs the rebuilt objects before it can turn them back into text.
 * CheckFieldSpecAstCommandAsync changes the filter object for a trial query and then puts it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Renvevio.Repository
{
    public partial class DataFieldRepository : RepositoryBase, IDataFieldRepository
    {
        /// <summary>
        /// Removes the template specification rows matched by predicate and takes their ids out of
        /// the comma-joined SpecId list of field id. Nothing happens if the field does not exist.
        /// The changes are only marked on the context here and are not saved.
        /// </summary>
        public async Task DeleteFieldSpecificationAsync(int id, Expression<Func<TemplateFieldSpecEntity, bool>> predicate)
        {
            // Only Id, SpecId and SpecType are loaded, so the update below must mark exactly those
            // columns as modified.
            var fieldEntity = await EntityQuery<DataFieldEntity>(false)
                .Where(e => e.Id == id)
                .Select(e => new DataFieldEntity() { Id = e.Id, SpecId = e.SpecId, SpecType = e.SpecType })
                .FirstOrDefaultAsync();
            if (fieldEntity == null)
            {
                return;
            }

            // Each matched row is projected with FailTextId so the type-3 branch below can find
            // the fail text without another query.
            var templates = await EntityQuery<TemplateFieldSpecEntity>(true).Where(predicate)
                .Select(e => new TemplateFieldSpecEntity() { Id = e.Id, SpecId = e.SpecId, SpecType = e.SpecType, FailTextId = e.FailTextId })
                .ToListAsync();

            if (templates.Any())
            {
                // Only template ids whose SpecType equals the field's are subtracted. For example,
                // SpecId "4,7,9" with a matched template of SpecId 7 becomes "4,9". Except also
                // drops repeated ids, so "4,4,7" becomes "4".
                var newId = fieldEntity.SpecId.SplitAndParseNumber().Except(templates.Where(e => e.SpecType == fieldEntity.SpecType).Select(e => e.SpecId));
                fieldEntity.SpecId = string.Join(',', newId);
                // When no id is left, the field has no specification, so both the id list and its
                // type are cleared.
                if (string.IsNullOrEmpty(fieldEntity.SpecId))
                {
                    fieldEntity.SpecId = null;
                    fieldEntity.SpecType = null;
                }
                // Flagging just these two properties makes saving write only SpecId and SpecType,
                // not the other columns that were never loaded.
                var entry = CurrentContext.Entry(fieldEntity);
                entry.Property(e => e.SpecId).IsModified = true;
                entry.Property(e => e.SpecType).IsModified = true;
                RemoveRange(templates);
            }

            // This test uses the in-memory list, which still holds the rows that RemoveRange has
            // just marked for deletion.
            if (templates.Any() && templates.First().SpecType == 3)
            {
                // This takes the first FailTextId among the type-3 rows. If none has one, it is 0.
                var textId = templates.Where(e => e.SpecType == 3 && e.FailTextId.HasValue).Select(e => e.FailTextId.Value).FirstOrDefault();
                // The fail text is removed only when the number of stored type-3 rows matching the
                // field id equals the number of rows being deleted here.
                if (await EntityQuery<TemplateFieldSpecEntity>(false).Where(e => e.Id == fieldEntity.Id && e.SpecType == 3).CountAsync() == templates.Count())
                {
                    var textEntity = await EntityQuery<NameValuePair_zhcn>(true).Where(e => e.Id == textId).FirstOrDefaultAsync();
                    if (textEntity != null)
                    {
                        Remove(textEntity);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the untracked conditions whose Owner is the field id, or an empty list when
        /// there are none.
        /// </summary>
        public async Task<IList<DataFieldConditionEntity>> GetFieldConditionList(int id)
        {
            return await CurrentContext.Set<DataFieldConditionEntity>()
                 .AsNoTracking()
                 .Where(e => e.Owner == id)
                 .ToListAsync();
        }

        /// <summary>
        /// Nothing is loaded from the database. The given entity is attached, and only ExcelFormula
        /// and RawExcelFormula are marked as changed for the next save.
        /// </summary>
        public async Task UpdateFieldExcelFormulaAsync(DataFieldEntity entity)
        {
            var fieldEntry = CurrentContext.Entry(entity);
            fieldEntry.Property(e => e.ExcelFormula).IsModified = true;
            fieldEntry.Property(e => e.RawExcelFormula).IsModified = true;
            await Task.CompletedTask;
        }


        /// <summary>
        /// Returns a localized error message, or null when the text is accepted. Null is also
        /// returned without any check when both texts are blank, when SpecId is not positive, or
        /// when SpecType is not one of the four handled kinds. In those cases the AST objects are
        /// left as they were.
        /// </summary>
        public async Task<string> ParseEntityAsync(TemplateFieldSpecEntity entity)
        {
            if (string.IsNullOrWhiteSpace(entity.SpecFilter) && string.IsNullOrWhiteSpace(entity.ExeCondition))
            {
                return null;
            }

            // Selects the ids of the source tables that the specification reads from. Drop-down
            // and check specifications count only when SourceType is 1, and a missing TableId
            // becomes 0.
            IQueryable<int> query = null;
            switch (entity.SpecType)
            {
                case (int)DataSpecification.DropDown:
                    query = EntityQuery<DataSpecComboEntity>(false)
                        .Where(e => e.Id == entity.SpecId && e.SourceType == 1)
                        .Select(e => e.TableId ?? 0);
                    break;
                case (int)DataSpecification.Tree:
                    query = EntityQuery<DataSpecTreeSourceEntity>(false).Where(e => e.Owner == entity.SpecId).Select(e => e.TableId);
                    break;
                case (int)DataSpecification.TableList:
                    query = EntityQuery<DataSpecListSourceEntity>(false).Where(e => e.Owner == entity.SpecId).Select(e => e.TableId);
                    break;
                case (int)DataSpecification.Check:
                    query = EntityQuery<DataSpecCheckEntity>(false)
                        .Where(e => e.Id == entity.SpecId && e.SourceType == 1)
                        .Select(e => e.TableId ?? 0);
                    break;
            }
            if (entity.SpecId > 0 && query != null)
            {
                Expression<Func<DataSheetEntity, DataSheetEntity>> sheetProjection =
                 e => new DataSheetEntity() { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name };
                Expression<Func<DataFieldEntity, DataFieldEntity>> fieldProjection =
                 e => new DataFieldEntity() { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name, NormalizedId = e.NormalizedId };
                // The model holds the source tables together with every sheet owned by the
                // template, so identifiers in either one can resolve.
                var sheets = await GetTemplateSheetAndFieldsAsync(
                    e => query.Contains(e.Id) || e.Owner == entity.TemplateId,
                    sheetProjection, fieldProjection, true);
                // The entity gets the same context through WithAttribute, which makes the model
                // available before parsing.
                var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(sheets);
                entity.WithAttribute(context);
                string error = null;
                IList<SqlFragment> tables = null;
                if (!string.IsNullOrWhiteSpace(entity.SpecFilter))
                {
                    // The filter has to parse to a boolean expression. The run condition below
                    // has to parse to one too, and it is stored only after its identifiers resolve.
                    var filter = _sqlAbstractSyntaxTree.Parser.Parse(entity.SpecFilter, 2, null) as BooleanExpression;
                    if (filter != null)
                    {
                        // The filter object is stored before identifier resolution, so it stays
                        // set even when an unknown-identifier error is returned below.
                        entity.SpecFilterObject = filter;
                    }
                    else
                    {
                        var msg = _localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件");
                        return msg;
                    }
                    // Resolution returns the referenced fragments, and ReportUnknownIdentifier
                    // turns any unresolved ones into an error text, or null when all resolve.
                    tables = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(filter));
                    error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(tables);
                    if (error != null)
                    {
                        var msg = _localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件", error);
                        return msg;
                    }
                }
                if (!string.IsNullOrWhiteSpace(entity.ExeCondition))
                {
                    var condition = _sqlAbstractSyntaxTree.Parser.Parse(entity.ExeCondition, 2, null) as BooleanExpression;
                    if (condition == null)
                    {
                        var msg = _localizer.GetString(LoggingEvents.ParseExpressionFailed, "执行条件");
                        return msg;
                    }
                    tables = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(condition));
                    error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(tables);
                    if (error != null)
                    {
                        var msg = _localizer.GetString(LoggingEvents.UnknownIdentifier, "执行条件", error);
                        return msg;
                    }
                    // Unlike the filter, the condition object is assigned only after it has parsed
                    // and resolved.
                    entity.SpecConditonObject = condition;
                }
            }
            return null;
        }

        /// <summary>
        /// Turns the parsed objects into stored columns. Each object is wrapped as the Where of a
        /// SqlExpressions and compressed to XML binary.
        /// </summary>
        public async Task CompressEntityAsync(TemplateFieldSpecEntity entity)
        {
            if (entity.SpecFilterObject is BooleanExpression specFilter)
            {
                var e = new SqlExpressions() { Where = specFilter };
                entity.SpecAstFilter = _sqlAbstractSyntaxTree.CompressToXmlBinary(e);
                // Input fields are the column ids that belong to the entity's own table. Reference
                // fields are extracted separately by the syntax-tree service.
                entity.InputFields = ExtractInputFields(specFilter);
                entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(specFilter);
            }
            else
            {
                // Without a filter object, the blob becomes null but the two field lists become
                // empty strings, not null.
                entity.SpecAstFilter = null;
                entity.InputFields = string.Empty;
                entity.ReferenceFields = string.Empty;
            }

            if (entity.SpecConditonObject is BooleanExpression condiiton)
            {
                var e = new SqlExpressions() { Where = condiiton };
                entity.ExeAst = _sqlAbstractSyntaxTree.CompressToXmlBinary(e);
            }
            else
            {
                // Without a condition object, all four run-condition columns are cleared,
                // including the source text.
                entity.ExeAst = null;
                entity.ExeCondition = null;
                entity.ExeExpression = null;
                entity.ExeParam = null;
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Rebuilds SpecFilterObject and SpecConditonObject from the stored blobs, taking the Where
        /// of each decompressed SqlExpressions. A null blob gives a null object.
        /// </summary>
        public async Task DecompressEntityAsync(TemplateFieldSpecEntity entity)
        {
            if (entity.SpecAstFilter != null)
            {
                var filter = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(entity.SpecAstFilter);
                entity.SpecFilterObject = filter.Where;
            }
            else
            {
                entity.SpecFilterObject = null;
            }

            if (entity.ExeAst != null)
            {
                var filter = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(entity.ExeAst);
                entity.SpecConditonObject = filter.Where;
            }
            else
            {
                entity.SpecConditonObject = null;
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Turns the decompressed objects back into text in SpecRawFilter and ExeCondition.
        /// </summary>
        public async Task ReverseFieldSpecEntityAsync(TemplateFieldSpecEntity entity, IExpressionTreeReverseTranslator translator)
        {
            // Sheets are first looked up from the stored reference fields and run parameters.
            var tables = await GetSheetAndFieldsAsync(entity.ReferenceFields, entity.ExeParam);

            // If that lookup finds nothing, the same source-table query as in ParseEntityAsync is
            // used, but without requiring a positive SpecId.
            if (!tables.Any())
            {
                IQueryable<int> query = null;
                switch (entity.SpecType)
                {
                    case (int)DataSpecification.DropDown:
                        query = EntityQuery<DataSpecComboEntity>(false)
                            .Where(e => e.Id == entity.SpecId && e.SourceType == 1)
                            .Select(e => e.TableId ?? 0);
                        break;
                    case (int)DataSpecification.Tree:
                        query = EntityQuery<DataSpecTreeSourceEntity>(false).Where(e => e.Owner == entity.SpecId).Select(e => e.TableId);
                        break;
                    case (int)DataSpecification.TableList:
                        query = EntityQuery<DataSpecListSourceEntity>(false).Where(e => e.Owner == entity.SpecId).Select(e => e.TableId);
                        break;
                    case (int)DataSpecification.Check:
                        query = EntityQuery<DataSpecCheckEntity>(false)
                            .Where(e => e.Id == entity.SpecId && e.SourceType == 1)
                            .Select(e => e.TableId ?? 0);
                        break;
                }
                Expression<Func<DataSheetEntity, bool>> expression = null;
                if (query != null)
                {
                    expression = e => query.Contains(e.Id) || e.Owner == entity.TemplateId;
                }
                else
                {
                    // When the specification type is not one of the four handled kinds, only the
                    // template's own sheets are used.
                    expression = e => e.Owner == entity.TemplateId;
                }
                Expression<Func<DataSheetEntity, DataSheetEntity>> sheetProjection =
                 e => new DataSheetEntity() { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name };
                Expression<Func<DataFieldEntity, DataFieldEntity>> fieldProjection =
                 e => new DataFieldEntity() { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name };
                tables = await GetTemplateSheetAndFieldsAsync(expression, sheetProjection, fieldProjection, true);
            }
            // The translator needs the sheets before Translate is called, so it can turn column
            // references back into names.
            translator.DataSheets = tables;

            if (entity.SpecFilterObject != null)
            {
                entity.SpecRawFilter = translator.Translate(entity.SpecFilterObject);
                _logger.LogDebug($"FieldSpecEntity id = {{1}}, reverse filter expression {{2}}", entity.Id, entity.SpecRawFilter);
            }
            if (entity.SpecConditonObject != null)
            {
                entity.ExeCondition = translator.Translate(entity.SpecConditonObject);
                _logger.LogDebug($"FieldSpecEntity id = {{1}}, reverse condtion expression {{2}}", entity.Id, entity.ExeCondition);
            }
        }


        /// <summary>
        /// Only SpecRawFilter passes through RemoveHtmlLabel. ExeCondition is left as it is.
        /// </summary>
        public void FormatEntityOutput(TemplateFieldSpecEntity entity)
        {
            entity.SpecRawFilter = RemoveHtmlLabel(entity.SpecRawFilter);
        }

        /// <summary>
        /// Test-runs the filter against the bound specification's data source. Returns the
        /// exception message if the run fails, or null when it succeeds, when there is no boolean
        /// filter, or when the type is not handled.
        /// </summary>
        public async Task<string> CheckFieldSpecAstCommandAsync(TemplateFieldSpecEntity entity, IDataSpecRepository dataSpecRepository)
        {
            if (entity.SpecFilterObject == null)
            {
                return null;
            }
            var filter = entity.SpecFilterObject as BooleanExpression;
            if (filter == null)
            {
                return null;
            }
            // The literal comparison 1 = 0 is never true. It is combined with the filter through
            // token 7.
            var e = new BooleanComparisonExpression()
            {
                ComparisonType = BooleanComparisonType.EqualsTo,
                FirstExpression = new IntegerLiteral() { Value = "1" },
                SecondExpression = new IntegerLiteral() { Value = "0" }
            };
            var expr = new BooleanBinaryExpression()
            {
                FirstExpression = filter,
                SecondExpression = e,
                TokenId = 7
            };
            // The request carries the entity itself, so the trial query uses this combined filter
            // instead of the stored one.
            entity.SpecFilterObject = expr;

            string error = null;
            try
            {
                // Page 1 with size 1 keeps the trial query to a single row.
                var request = new DataSpecPagingRequest()
                {
                    Id = entity.SpecId,
                    FieldId = 0,
                    Filter = null,
                    ClassFilters = null,
                    PageIndex = 1,
                    PageSize = 1,
                    FieldSpecObject = entity
                };
                // For each kind, the specification is loaded, decompressed, and its output query
                // built with the request. Any exception in these steps becomes the returned error.
                switch ((DataSpecification)entity.SpecType)
                {
                    case DataSpecification.DropDown:
                        var spec1 = await dataSpecRepository.GetComboEntityAsync(entity.SpecId, false, false);
                        await dataSpecRepository.DecompressEntityAsync(spec1, 1);
                        await dataSpecRepository.GetComboEntityAstOutputAsync(spec1, request);
                        break;
                    case DataSpecification.Tree:
                        var spec2 = await dataSpecRepository.GetTreeEntityAsync(entity.SpecId, false);
                        await dataSpecRepository.DecompressEntityAsync(spec2, 1);
                        await dataSpecRepository.GetTreeEntityAstOutputAsync(spec2, request);
                        break;
                    case DataSpecification.TableList:
                        var spec3 = await dataSpecRepository.GetListEntityAsync(entity.SpecId, false);
                        await dataSpecRepository.DecompressEntityAsync(spec3, 1);
                        await dataSpecRepository.GetListEntityAstOutputAsync(spec3, request);
                        break;
                    case DataSpecification.Check:
                        var spec7 = await dataSpecRepository.GetCheckEntityAsync(entity.SpecId, false, false);
                        await dataSpecRepository.DecompressEntityAsync(spec7, 1);
                        await dataSpecRepository.GetCheckEntityAstOutputAsync(spec7, request);
                        break;
                    // Returning here still runs the finally block, so the original filter is put
                    // back.
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Check datafield binding specification faild");
                error = ex.Message;
            }
            finally
            {
                // Restores the caller's filter object on every path: success, exception and the
                // default return.
                entity.SpecFilterObject = filter;
            }

            return error;
        }

        /// <summary>
        /// Collects the ids of columns that belong to the expression's own table and returns them
        /// joined with commas. An expression with no such column gives an empty string.
        /// </summary>
        private string ExtractInputFields(SqlFragment fragment)
        {
            var set = new HashSet<int>(20);
            Func<SqlFragment, bool> extractor = e =>
            {
                // Only references flagged This and having positive table and column ids count. The
                // HashSet keeps a column that appears several times only once.
                if (e is ColumnReferenceExpression expr && expr.This && expr.TableId > 0 && expr.ColumnId > 0)
                {
                    return set.Add(expr.ColumnId);
                }
                return false;
            };
            _sqlAbstractSyntaxTree.Corrector.Extract(fragment, extractor);
            return string.Join(',', set);
        }
    }
}
