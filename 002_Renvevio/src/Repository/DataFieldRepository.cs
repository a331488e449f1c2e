/*
 * Reads and maintains data field definitions and their template field specifications through the
 * shared database context. CheckDataFieldReference runs a fixed chain of reference checks and
 * stops at the first one that reports something. UpsertFieldSpecificationAsync first compiles the
 * spec's condition tree with BuildExpression. It then either updates or inserts the spec row,
 * keeps the fail text of list specs shared, and rewrites the owning field's SpecId and SpecType.
 * Changes are staged as added or modified entries on CurrentContext, and no save call appears
 * here.
 */
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Options;
using Renvevio.Services;

namespace Renvevio.Repository
{
    public partial class DataFieldRepository : RepositoryBase, IDataFieldRepository
    {
        private readonly IStringLocalizer _localizer;
        /// <summary>
        /// Supplies the Translator and Corrector that BuildExpression applies to spec condition
        /// trees.
        /// </summary>
        private readonly ISqlAbstractSyntaxTree _sqlAbstractSyntaxTree;
        public DataFieldRepository(Microsoft.Extensions.Logging.ILogger<DataFieldRepository> logger, IStringLocalizer localizer, IDbContextProvider provider, ISqlAbstractSyntaxTree sqlAbstractSyntaxTree) : base(logger, provider)
        {
            this._localizer = localizer;
            this._sqlAbstractSyntaxTree = sqlAbstractSyntaxTree;
        }

        public async Task<DataFieldEntity> GetDataFieldById(int id)
        {
            // Untracked read, so the returned entity can be edited without the context noticing;
            // yields null when no row has that id.
            return await this.CurrentContext.Set<DataFieldEntity>().AsQueryable().Where(e => e.Id == id).AsNoTracking().FirstOrDefaultAsync();
        }

        public async Task<string> CheckDataFieldReference(DataFieldEntity field)
        {
            var sheet = await this.FindAsync<DataSheetEntity>(field.Owner);
            // Order matters: the first resolver returning non-blank text wins, so the reported
            // reason comes from the earliest matching check.
            Func<DataSheetEntity, DataFieldEntity, Task<string>>[] resolvers = new Func<DataSheetEntity, DataFieldEntity, Task<string>>[] { CheckReferenceInComboSpecification,
                                                                                       CheckReferenceInTreeSpecification,
                                                                                       CheckReferenceInListSpecification,
                                                                                       CheckReferenceInCheckSpecification,
                                                                                       CheckReferenceInAlert,
                                                                                       CheckReferenceInWorkflow,
                                                                                       CheckReferenceInTemplate,
                                                                                       CheckReferenceInQueryFormula,
                                                                                       CheckReferenceInWriteFormula,
                                                                                       CheckReferenceInControlConstraint,
                                                                                       CheckReferenceInDataView,
                                                                                       CheckReferenceInDataViewUnion,
                                                                                       CheckReferenceInStrategy };
            string text = string.Empty;
            // If no resolver returns non-blank text, the last resolver's result is returned as is,
            // so a blank or null result means no reference was found.
            foreach (var resolver in resolvers)
            {
                text = await resolver.Invoke(sheet, field);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    break;
                }
            }
            return text;
        }

        public async Task<TemplateFieldSpecEntity> GetFieldSpecificationAsync(System.Linq.Expressions.Expression<Func<TemplateFieldSpecEntity, bool>> predicate)
        {
            var _query = this.EntityQuery<TemplateFieldSpecEntity>();
            // Returns null when nothing matches the predicate.
            return await _query.FirstOrDefaultAsync(predicate);
        }
        public async Task UpsertFieldSpecificationAsync(TemplateFieldSpecEntity entity)
        {
            // 构建表达式
            this.BuildExpression(entity);
            // Only Id, SpecId and SpecType are projected, and only the last two are later marked
            // modified, so the final field update touches just those columns.
            var fieldEntity = await CurrentContext.Set<DataFieldEntity>().Where(e => e.Id == entity.Id).Select(e => new DataFieldEntity { Id = e.Id, SpecId = e.SpecId, SpecType = e.SpecType }).FirstOrDefaultAsync();
            System.Linq.Expressions.Expression<System.Func<TemplateFieldSpecEntity, bool>> expOFindOld = e => e.Id == entity.Id && e.SpecType == entity.SpecType && e.SpecId == entity.SpecId;
            // A spec is keyed by field Id, SpecType and SpecId together, and finding one decides
            // update versus insert. It is read untracked so that attaching the incoming entity on
            // the update path does not clash with a tracked instance of the same key.
            var orginEntity = await CurrentContext.Set<TemplateFieldSpecEntity>().AsNoTracking().Where(expOFindOld).Select(e => new TemplateFieldSpecEntity { Id = e.Id, SpecId = e.SpecId, SpecType = e.SpecType, SpecFilter = e.SpecFilter }).FirstOrDefaultAsync();

            // Only table-list specs carry fail text, which lives in a separate NameValuePair_zhcn
            // row referenced by FailTextId.
            if (entity.SpecType == (int)DataSpecification.TableList)
            {
                //更新失败提示语
                NameValuePair_zhcn textValue = null;
                if (entity.FailTextId > 0)
                {
                    textValue = await EntityQuery<NameValuePair_zhcn>().Where(e => e.Id == entity.FailTextId).FirstOrDefaultAsync();
                }
                // Blank FailText leaves any loaded text unchanged. Non-blank text overwrites it,
                // or creates a new row with a generated id when FailTextId was missing or pointed
                // nowhere.
                if (!string.IsNullOrWhiteSpace(entity.FailText))
                {
                    if (textValue == null)
                    {
                        textValue = new NameValuePair_zhcn
                        {
                            Id = await this.CreateGenerator<NameValuePair_zhcn>(1).NextAsync()
                        };
                        CurrentContext.Add(textValue);
                    }
                    textValue.Value = entity.FailText;
                }
                // Example: FailTextId 8 with no such row and blank FailText ends as null, dropping
                // the link.
                entity.FailTextId = textValue?.Id;
                if (entity.FailTextId != null)
                {
                    // 使其他引用的提示语与当前一致
                    var _query = EntityQuery<TemplateFieldSpecEntity>().Where(e => e.Id == entity.Id && e.SpecType == entity.SpecType && e.SpecId != entity.SpecId && e.FailTextId != entity.FailTextId)
                                                                       .Select(e => new TemplateFieldSpecEntity { Id = e.Id, SpecId = e.SpecId, SpecType = e.SpecType, FailTextId = e.FailTextId });
                    // Other list specs of the same field whose FailTextId differs are repointed to
                    // this one, so all of them share one text row; only that column is flagged for
                    // update.
                    var entities = await _query.ToListAsync();
                    foreach (var e in entities)
                    {
                        e.FailTextId = entity.FailTextId;
                        CurrentContext.Entry<TemplateFieldSpecEntity>(e).Property(p => p.FailTextId).IsModified = true;
                    }
                }
            }

            // Update path: every editable column is flagged, so the incoming entity overwrites the
            // stored values wholesale, nulls included.
            if (orginEntity != null)
            {
                var entry = CurrentContext.Entry<TemplateFieldSpecEntity>(entity);
                entry.Property(e => e.SpecFilter).IsModified = true;
                entry.Property(e => e.SpecAstFilter).IsModified = true;
                entry.Property(e => e.SpecRawFilter).IsModified = true;
                entry.Property(e => e.SpecIdMapping).IsModified = true;
                entry.Property(e => e.SpecDisplay).IsModified = true;
                entry.Property(e => e.Single).IsModified = true;
                entry.Property(e => e.Cache).IsModified = true;
                entry.Property(e => e.FailTextId).IsModified = true;
                entry.Property(e => e.InputFields).IsModified = true;
                entry.Property(e => e.ReferenceFields).IsModified = true;
                entry.Property(e => e.UniqueFields).IsModified = true;
                entry.Property(e => e.ExeCondition).IsModified = true;
                entry.Property(e => e.ExeExpression).IsModified = true;
                entry.Property(e => e.ExeParam).IsModified = true;
                entry.Property(e => e.ExeAst).IsModified = true;
            }
            else
            {
                // Insert path: when the field switches spec type, or the type is not a table list,
                // the specs already stored for the field are queued for removal, since only table
                // lists keep several specs per field.
                this.Add(entity);
                if (fieldEntity.SpecType != entity.SpecType || entity.SpecType != (int)DataSpecification.TableList)
                {
                    var _query = CurrentContext.Set<TemplateFieldSpecEntity>().Where(e => e.Id == entity.Id).Select(e => new TemplateFieldSpecEntity { Id = e.Id, SpecId = e.SpecId, SpecType = e.SpecType });
                    this.RemoveRange(_query);
                }
            }

            //处理ListField的SpecId
            fieldEntity.SpecId = (entity.SpecType == (int)DataSpecification.TableList && entity.SpecType == fieldEntity.SpecType) ?
                (string.IsNullOrEmpty(fieldEntity.SpecId) ? $"{entity.SpecId}" : string.Join(',', fieldEntity.SpecId.SplitAndParseNumber().Append(entity.SpecId).Distinct())) : $"{entity.SpecId}";
            // The SpecId assigned just above accumulates ids only for a table list that stays a
            // table list. Assuming the split yields 3 and 5, existing "3,5" plus SpecId 7 gives
            // "3,5,7", and SpecId 5 leaves "3,5" through Distinct. Any other case replaces it, for
            // example with "7".
            fieldEntity.SpecType = entity.SpecType;
            // Flagging the two properties on the projected instance makes the context write just
            // these columns for the field row.
            var fieldEntry = CurrentContext.Entry<DataFieldEntity>(fieldEntity);
            fieldEntry.Property(e => e.SpecId).IsModified = true;
            fieldEntry.Property(e => e.SpecType).IsModified = true;
        }
        private void BuildExpression(TemplateFieldSpecEntity entity)
        {
            // A spec without a SqlFragment condition gets ExeExpression and ExeParam cleared, so
            // stale compiled output does not survive a condition removal.
            var ast = entity.SpecConditonObject as SqlFragment;
            if (ast != null)
            {
                var context = entity.Attribute<ExpressionContext>();
                // Reset clears whatever an earlier translation left in the context attached to
                // this entity before it is reused.
                context.Reset();
                context.WithOption(new ExpressionContextOption(true, false, false))
                                         .WithTranslatorPlugin(new ExpressionWebTranslator());
                _sqlAbstractSyntaxTree.Translator.Translate(ast, context);
                // Column ids that the translated model already normalized are excluded from the
                // extracted parameters below.
                var reservedSet = context.Model.SelectMany(e => e.Children.Where(a => a.NormalizedId > 0).Select(b => b.Id)).ToHashSet();
                var columnReferences = _sqlAbstractSyntaxTree.Corrector.Extract(ast, node =>
                {
                    // Keeps only references on This with positive table and column ids.
                    return node is ColumnReferenceExpression c && c.This && c.TableId > 0 && c.ColumnId > 0 && !reservedSet.Contains(c.ColumnId);
                })
                                                       .OfType<ColumnReferenceExpression>()
                                                       .ToList();
                // Example: references (12,3), (12,3), (12,4) and (15,9) give 12 to [3,4] and 15 to
                // [9], serialized compactly as {"12":[3,4],"15":[9]} since JSON object keys are
                // strings.
                var dict = columnReferences
                                .GroupBy(t => t.TableId)
                                .ToDictionary(e => e.Key, e => e.Select(f => f.ColumnId).Distinct().ToList());
                // The command text comes from the builder that the translator filled during
                // Translate.
                entity.ExeExpression = context.RelationalCommandBuilder.Build().CommandText;
                entity.ExeParam = JsonConvert.SerializeObject(dict, Formatting.None);
            }
            else
            {
                entity.ExeExpression = null;
                entity.ExeParam = null;
            }
        }
    }
}
