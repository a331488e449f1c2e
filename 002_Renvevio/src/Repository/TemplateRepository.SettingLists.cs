/*
 * Loads template setting lists (codes, labels, print formulas, messages, email settings, controls,
 * classifications) through the shared CurrentContext, each filtered by a caller's predicate and
 * mostly returned as ordered lists. When uid is positive, the code and email readers post-process
 * the loaded rows. Codes with Function 2 or 3 are dropped unless the user holds a matching create
 * or view permission, and the survivors get their nodes attached. Email settings get user names
 * resolved for their address and copy lists. Separately, one method clears a lock column in a
 * template's main data table with raw SQL, and another rewrites Excel formulas from name-based to
 * id-based references through _translator.
 */
using Renvevio.Interfaces;
using Renvevio.DomainModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        /// <summary>
        /// Permission filtering and node loading run only when uid &gt; 0 and the query returned
        /// rows; otherwise codes come back without Nodes set.
        /// </summary>
        public async Task<IList<TemplateCodeEntity>> GetTemplateCodeAsync(int uid, Expression<Func<TemplateCodeEntity, bool>> predicate)
        {
            var codes = await CurrentContext.Set<TemplateCodeEntity>().AsNoTracking().Where(predicate)
                .OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync();
            if (uid > 0 && codes.Any())
            {
                // This query is not executed here; it is composed as a subquery into the two
                // permission lookups below.
                var permissions = CurrentContext.Set<UserPermissionEntity>()
                    .Where(e => e.UserId == uid).Select(e => e.PermissionId);

                var createTargets = codes.Where(e => e.Function == 2)
                    .Select(e => e.TemplateId).ToList();
                if (createTargets.Any())
                {
                    // A Function 2 code survives only if some TemplatePermission row for its
                    // template has Create true and a PermissionId held by the user.
                    createTargets = await CurrentContext.Set<TemplatePermissionEntity>()
                        .Where(e => createTargets.Contains(e.TemplateId) && e.Create == true && permissions.Contains(e.PermissionId))
                        .Select(e => e.TemplateId).ToListAsync();
                    // Example: Function 2 codes for templates 5 and 7, where only template 5
                    // passes the lookup above; the code for template 7 is removed.
                    codes.RemoveAll(e => e.Function == 2 && !createTargets.Contains(e.TemplateId));
                }

                var viewTargets = codes.Where(e => e.Function == 3)
                    .Select(e => e.TemplateId).ToList();
                if (viewTargets.Any())
                {
                    // View access means a View value from 1 to 4 inclusive on a permission row
                    // held by the user.
                    viewTargets = await CurrentContext.Set<TemplatePermissionEntity>()
                        .Where(e => viewTargets.Contains(e.TemplateId) && e.View >= 1 && e.View <= 4 && permissions.Contains(e.PermissionId))
                        .Select(e => e.TemplateId).ToListAsync();
                    codes.RemoveAll(e => e.Function == 3 && !viewTargets.Contains(e.TemplateId));
                }

                // All remaining codes' nodes come from one query sorted by Owner then Seq, so each
                // code's nodes form one contiguous run.
                var nodes = await CurrentContext.Set<TemplateCodeNodeEntity>().AsNoTracking()
                    .Where(e => codes.Select(c => c.Id).Contains(e.Owner)).OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync();
                foreach (var entity in codes)
                    entity.Nodes = nodes.SkipWhile(e => e.Owner != entity.Id).TakeWhile(e => e.Owner == entity.Id).ToList();
            }
            return codes;
        }

        public async Task<IList<TemplateLabelEntity>> GetTemplateLabelAsync(int uid, Expression<Func<TemplateLabelEntity, bool>> predicate)
        {
            // The projection fills only Id, Owner, Seq, State and Name; other properties keep
            // their defaults.
            return await CurrentContext.Set<TemplateLabelEntity>().AsNoTracking().Where(predicate).Select(e => new TemplateLabelEntity()
            {
                Id = e.Id,
                Owner = e.Owner,
                Seq = e.Seq,
                State = e.State,
                Name = e.Name
            }).OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync();
        }

        public async Task DeleteTemplateFormLockAsync(int id)
        {
            // Takes the table name of the template's data sheet with Type 0; if there is none,
            // nothing is executed.
            var sheetName = await CurrentContext.Set<DataSheetEntity>().AsNoTracking()
                .Where(e => e.Owner == id && e.Type == 0).Select(e => e.TableName).FirstOrDefaultAsync();
            if (!string.IsNullOrEmpty(sheetName))
            {
                try
                {
                    StringBuilder builder = new StringBuilder(128);
                    var generator = DbContextProvider.RuntimeSqlGenerationHelper;
                    // Names are quoted by the provider's SQL generation helper. The EXISTS test
                    // holds whenever the table has any row, so every row's LOCKSTATE is set to
                    // NULL.
                    builder.Append($"UPDATE {generator.DelimitIdentifier(sheetName)} SET {generator.DelimitIdentifier("LOCKSTATE")}=NULL " +
                        $"WHERE EXISTS(SELECT {generator.DelimitIdentifier("LOCKSTATE")} FROM {generator.DelimitIdentifier(sheetName)})");
                    await CurrentContext.Database.ExecuteSqlRawAsync(builder.ToString());
                }
                catch (Exception e)
                {
                    // Errors are logged as a warning and not rethrown, so callers continue as if
                    // the unlock succeeded.
                    _logger.LogWarning(e, "Delete template form lock occurs error");
                }
            }
        }

        /// <summary>
        /// Returns, per field id, a Tuple of the translated formula and the ids of all fields in
        /// the tables it references. First() throws on an empty dataSheets list.
        /// </summary>
        public async Task<Dictionary<int, object>> GetTemplateBindingExcelFormulaAsync(IList<DataSheetEntity> dataSheets, UserContext profile)
        {
            var fields = dataSheets.SelectMany(s => s.Children.Where(e => !string.IsNullOrEmpty(e.ExcelFormula))).ToList();
            var ids = fields.Select(e => e.Id).ToList();
            var owner = dataSheets.First().Owner;
            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogDebug($"Getting {ids.Count} fields binding excelformula of template {owner}");
            var result = new Dictionary<int, object>();
            var functions = _translator.GetDbFunctions();
            var builder = new StringBuilder();
            // These lambdas act on the current builder text. Example: with table id 3 and field id
            // 12, "[Orders].[Total]" becomes "[3].[12]", and a bare "[Orders]" becomes "[3]".
            Action<DataSheetEntity, DataFieldEntity> translateFields = (table, field) =>
            {
                builder.Replace("[" + table.Name + "].[" + field.Name + "]", $"[{table.Id}].[{field.Id}]");
            };
            Action<DataSheetEntity> translateTables = (table) =>
            {
                builder.Replace("[" + table.Name + "]", $"[{table.Id}]");
            };
            foreach (var field in fields)
            {
                var referTables = _translator.ParseSqlCommandParameter(field.ExcelFormula, dataSheets);

                // One builder is reused for every field, so it is cleared before each formula is
                // loaded.
                builder.Clear().Append(field.ExcelFormula);
                _translator.TranslateTableFieldName(dataSheets, translateFields, translateTables);
                builder.Replace("本报表.", string.Empty);
                // Each function entry with non-empty items 1 and 2 replaces every occurrence of
                // item 2 with item 1; null entries are skipped.
                builder = functions.Where(para => para != null && para[1] != "" && para[2] != "").Aggregate(builder, (current, para) => current.Replace(para[2], para[1]));
                builder = _translator.TranslateSystemValue(builder, profile);
                // Add throws if two fields share an Id. The second tuple item is a deferred query
                // over referTables.
                result.Add(field.Id, Tuple.Create(builder.ToString(), referTables.SelectMany(t => t.Children.Select(f => f.Id))));
            }
            // Nothing else is awaited, so the method completes synchronously.
            await Task.CompletedTask;
            return result;
        }

        /// <summary>
        /// 获取单据打印公式列表
        /// </summary>
        /// <param name="id">表格代码标识</param>
        /// <returns>单据打印公式列表</returns>
        public async Task<IList<TemplateStyleActionEntity>> GetFormatFormulaList(int id)
        {
            // Only the listed columns are read, and results are ordered by Seq alone.
            return await EntityQuery<TemplateStyleActionEntity>().Where(e => e.Owner == id).Select(e => new TemplateStyleActionEntity()
            {
                Id = e.Id,
                Owner = e.Owner,
                Name = e.Name,
                Seq = e.Seq,
                State = e.State
            }).OrderBy(e => e.Seq).ToListAsync();
        }

        /// <summary>
        /// 获取消息列表
        /// </summary>
        /// <param name="predicate">消息过滤条件</param>
        /// <returns>消息列表</returns>
        public async Task<IList<InformationEntity>> GetInformationList(Expression<Func<InformationEntity, bool>> predicate)
        {
            return await CurrentContext.Set<InformationEntity>().Where(predicate).OrderBy(e => e.Seq).ToListAsync();
        }

        public async Task<IList<TemplateEmailEntity>> GetTemplateEmailAsync(int uid, Expression<Func<TemplateEmailEntity, bool>> predicate)
        {
            var sets = await CurrentContext.Set<TemplateEmailEntity>().AsNoTracking().Where(predicate)
                .OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync();
            // Name resolution and the InputParam default apply only when uid > 0; otherwise rows
            // are returned as loaded.
            if (uid > 0 && sets.Any())
            {
                foreach (var entity in sets)
                {
                    var address = new List<int>();
                    var copy = new List<int>();
                    if (!string.IsNullOrEmpty(entity.Address))
                    {
                        // Address and Copy hold comma-separated user ids; empty parts are skipped
                        // ("3,,7" gives [3, 7]), while a non-numeric part makes int.Parse throw.
                        address = entity.Address.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                    }
                    if (!string.IsNullOrEmpty(entity.Copy))
                    {
                        copy = entity.Copy.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                    }
                    // A single query per email setting fetches the users of both lists together.
                    var users = await CurrentContext.Set<UserEntity>().AsNoTracking().Where(e => address.Contains(e.Id) || copy.Contains(e.Id))
                        .Select(e => new IdNameUnitEntity()
                        {
                            Id = e.Id,
                            Name = e.Name
                        }).Distinct().ToListAsync();
                    // A user listed in both Address and Copy appears in both name lists.
                    entity.AddressName = users.Where(e => address.Contains(e.Id.Value)).ToList();
                    entity.CopyName = users.Where(e => copy.Contains(e.Id.Value)).ToList();
                    // A null InputParam becomes an empty JSON object "{}".
                    if (entity.InputParam == null)
                        entity.InputParam = "{}";
                }
            }
            return sets;
        }

        public async Task<IList<ControlEntity>> GetTemplateControlAsync(int uid, Expression<Func<ControlEntity, bool>> predicate)
        {
            // Only the listed columns are read; no ordering is applied.
            return await EntityQuery<ControlEntity>().Where(predicate).Select(e => new ControlEntity()
            {
                Id = e.Id,
                Message = e.Message,
                Filter = e.Filter,
                ReferenceFields = e.ReferenceFields,
                OperateFields = e.OperateFields,
                Operation = e.Operation
            }).ToListAsync();
        }

        public async Task<IList<ClassificationEntity>> GetTemplateClassificationAsync(int uid, Expression<Func<ClassificationEntity, bool>> predicate)
        {
            // OrderBy precedes Where in the chain, but both are translated into one query.
            return await EntityQuery<ClassificationEntity>().OrderBy(e => e.Owner).ThenBy(e => e.Seq)
                .Where(predicate).ToListAsync();
        }
    }
}
