/*
 * Copies a template with all of its dependent rows. Everything is first loaded untracked: sheets,
 * fields, query and write formulas with their columns, sources and relations, binding environments
 * and field specs. Each loaded object then gets a fresh key in place, with old-to-new dictionaries
 * for sheets and then fields so later objects can be repointed. Those maps must be filled before
 * formulas and specs are converted. The same objects are then added back to the context with a new
 * query action and a re-keyed template file, and a permission is created for the new template id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        public async Task<TemplateEntity> CopyAsync(int id, int creator)
        {
            // Every source row is read with AsNoTracking, so the loaded objects can have their Id
            // and Owner keys overwritten and then be added as new entities.
            var entity = await CurrentContext.Set<TemplateEntity>().AsNoTracking().FirstOrDefaultAsync(e => e.Id == id);
            // One timestamp is captured so every copied row gets the same CreateDate.
            var currentTime = DateTime.Now;
            var sheetList = (await CurrentContext.Set<DataSheetEntity>().AsNoTracking()
                .Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync()).ToList();
            var sheetIdList = sheetList.Select(e => e.Id).ToList();
            // IgnoreQueryFilters loads fields of the copied sheets even when a global filter on
            // DataFieldEntity would exclude them. They are ordered by sheet and then Seq.
            var fieldList = (await CurrentContext.Set<DataFieldEntity>().IgnoreQueryFilters().AsNoTracking()
                .Where(e => sheetIdList.Contains(e.Owner)).OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync())
                .ToList();
            foreach (var sheet in sheetList)
            {
                // These are the same object instances as in fieldList, so later key changes made
                // through fieldList also show up under each sheet.
                sheet.Children = fieldList.Where(e => e.Owner == sheet.Id).ToList();
                // All with a lambda that returns true acts as a foreach over every element.
                sheet.Children.All(e => { e.Owner = sheet.Id; return true; });
            }
            entity.Children = sheetList;
            var queryFormulaList = (await CurrentContext.Set<QueryFormulaEntity>().AsNoTracking()
                .Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync()).ToList();
            var queryFormulaIdList = queryFormulaList.Select(e => e.Id).ToList();
            var queryColumnList = (await CurrentContext.Set<QueryFormulaFieldEntity>().AsNoTracking()
                .Where(e => queryFormulaIdList.Contains(e.Owner)).ToListAsync()).ToList();
            var querySourceList = (await CurrentContext.Set<QueryFormulaSourceEntity>().AsNoTracking()
                .Where(e => queryFormulaIdList.Contains(e.Owner)).ToListAsync()).ToList();
            var queryRelationList = (await CurrentContext.Set<QueryFormulaRelationEntity>().AsNoTracking()
                .Where(e => queryFormulaIdList.Contains(e.Owner)).ToListAsync()).ToList();
            var idProvider = DbContextProvider.GetService<IDistributedIdProvider>();
            // A source whose InputBindingId does not parse as a long yields 0L as a placeholder.
            var bindingIdList = querySourceList.Select(e => long.TryParse(e.InputBindingId, out var bindingId) ? bindingId : 0L).ToList();
            bindingIdList.Remove(0L);
            // Starts empty so the AddRangeAsync call near the end gets an empty collection when no
            // bindings are loaded.
            IList<BindingEnvironmentEntity> bindingList = Array.Empty<BindingEnvironmentEntity>();
            if (bindingIdList.Any())
            {
                bindingList = await CurrentContext.Set<BindingEnvironmentEntity>().AsNoTracking()
                    .Where(e => bindingIdList.Contains(e.Id)).Include(e => e.Variables).ToListAsync();
            }
            foreach (var formula in queryFormulaList)
            {
                formula.Columns = queryColumnList.Where(e => e.Owner == formula.Id).ToList();
                formula.Sources = querySourceList.Where(e => e.Owner == formula.Id).ToList();
                formula.Relations = queryRelationList.Where(e => e.Owner == formula.Id).ToList();
            }
            // Write formulas are ordered by Type descending, then Seq.
            var writeFormulaList = (await CurrentContext.Set<WriteFormulaEntity>().AsNoTracking()
                .Where(e => e.Owner == id).OrderByDescending(e => e.Type).ThenBy(e => e.Seq).ToListAsync()).ToList();
            var writeFormulaIdList = writeFormulaList.Select(e => e.Id).ToList();
            var writeColumnList = (await CurrentContext.Set<WriteFormulaFieldEntity>().AsNoTracking()
                .Where(e => writeFormulaIdList.Contains(e.Owner)).ToListAsync()).ToList();
            var writeSourceList = (await CurrentContext.Set<WriteFormulaSourceEntity>().AsNoTracking()
                .Where(e => writeFormulaIdList.Contains(e.Owner)).ToListAsync()).ToList();
            var writeRelationList = (await CurrentContext.Set<WriteFormulaRelationEntity>().AsNoTracking()
                .Where(e => writeFormulaIdList.Contains(e.Owner)).ToListAsync()).ToList();
            foreach (var formula in writeFormulaList)
            {
                formula.Columns = writeColumnList.Where(e => e.Owner == formula.Id).ToList();
                formula.Sources = writeSourceList.Where(e => e.Owner == formula.Id).ToList();
                formula.Relations = writeRelationList.Where(e => e.Owner == formula.Id).ToList();
            }
            var specList = (await CurrentContext.Set<TemplateFieldSpecEntity>().AsNoTracking()
                .Where(e => e.TemplateId == id)
                .OrderBy(e => e.TableId).ThenBy(e => e.Id).ToListAsync()).ToList();
            // The suffix is the string literal plus the count of templates whose name starts with
            // the source name, a count that includes the source itself. For example, with "Sales"
            // and "Sales_副本1" present, the suffix ends in 2.
            var templatePrefix = "_副本" + (await CurrentContext.Set<TemplateEntity>().CountAsync(e =>
                EF.Functions.Like(e.Name, string.Format("{0}%", entity.Name)))).ToString();
            entity.Id = await CreateGenerator<TemplateEntity>(1).NextAsync();
            // Places the copy after its siblings under the same Owner. Sibling Seqs 0 and 3 give
            // 4, and no siblings gives a null max, so (-1) + 1 = 0.
            entity.Seq = (await CurrentContext.Set<TemplateEntity>().Where(e => e.Owner == entity.Owner).MaxAsync(e => (int?)e.Seq) ?? -1) + 1;
            entity.Name = entity.Name + templatePrefix;
            var builder = new StringBuilder();
            // If value is blank, returns converted. If converted is blank, returns format applied
            // to value. Otherwise returns value wrapped in a block comment, a newline, then
            // converted. The builder is shared and cleared on each call.
            var replaceIfNotEmpty = new Func<string, string, string, string>((format, value, converted) =>
            {
                var convertValue = builder.Clear().AppendFormat($"/* {value} */")
                .AppendLine().Append(converted).ToString();
                return string.IsNullOrWhiteSpace(value) ? converted :
                    string.IsNullOrWhiteSpace(converted) ? string.Format(format, value)
                    : convertValue;
            });
            var helper = DbContextProvider.InputSqlGenerationHelper;
            // Maps each old sheet id to its new one. The conversion calls for formulas and specs
            // below depend on it.
            var sheetIdMapping = new Dictionary<int, int>(entity.Children.Count);
            if (entity.Children.Any())
            {
                // The generator is sized to the sheet count, and one id is drawn per sheet before
                // any sheet is modified.
                var generator = CreateGenerator<DataSheetEntity>(entity.Children.Count);
                foreach (var option in entity.Children)
                {
                    sheetIdMapping[option.Id] = await generator.NextAsync();
                }
                var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
                foreach (var sheet in entity.Children)
                {
                    int sheetId = sheetIdMapping[sheet.Id];
                    // The physical table name is derived from the sheet type and the new id, not
                    // copied from the source.
                    var normalizedName = nameGenerator.GenerateNormalizedTableName(sheet.Type, sheetId);
                    var name = sheet.Name + templatePrefix;
                    // Both names are delimited the same way, so the text replacement below matches
                    // the quoted form used inside the query AST.
                    string oldValue = helper.DelimitIdentifier(sheet.Name), newValue = helper.DelimitIdentifier(name);
                    // Every type 1 query formula is rewritten once per sheet, so renames for all
                    // sheets accumulate on the same AST.
                    queryFormulaList.Where(e => e.Type == 1).All(e =>
                    {
                        if (e.AstQuery != null)
                        {
                            e.AstQuery = e.AstQuery.ReplaceTableName(oldValue, newValue);
                        }
                        return true;
                    });
                    foreach (var formula in writeFormulaList)
                    {
                        // Only write formulas of WriteType 1, 2 or 4 that target this sheet's old
                        // id are retargeted. Others keep their TargetId.
                        if ((formula.WriteType == 2 || formula.WriteType == 1 || formula.WriteType == 4) && formula.TargetId == sheet.Id)
                        {
                            formula.TargetId = sheetId;
                        }
                    }
                    // Field ids are still the old ones here. Only the owning sheet and the TableId
                    // of matching SpecType 3 specs change now, and spec Ids are remapped later
                    // through fieldIdMapping.
                    foreach (var field in sheet.Children)
                    {
                        field.Owner = sheetId;
                        specList.Where(e => e.SpecType == 3 && e.TableId == sheet.Id && e.Id == field.Id).All(e =>
                        {
                            e.TableId = sheetId;
                            return true;
                        });
                    }
                    // The sheet's own keys are overwritten last, because the lookups above compare
                    // against sheet.Id while it still holds the old id.
                    sheet.Owner = entity.Id;
                    sheet.Id = sheetId;
                    sheet.Name = name;
                    sheet.TableName = normalizedName;
                    sheet.CreateUser = creator;
                    sheet.CreateDate = currentTime;
                }
            }
            // Fields are the same instances as the sheet children, so their Owner already holds
            // the new sheet id.
            var fieldIdMapping = new Dictionary<int, int>(fieldList.Count);
            if (fieldList.Any())
            {
                var generator = CreateGenerator<DataFieldEntity>(fieldList.Count);
                foreach (var option in fieldList)
                {
                    fieldIdMapping[option.Id] = await generator.NextAsync();
                }
                foreach (var field in fieldList)
                {
                    var fieldId = fieldIdMapping[field.Id];
                    // Any of the three key slots that point at this field's old id are moved to
                    // its new id.
                    foreach (var formula in queryFormulaList)
                    {
                        if (formula.FirstKey == field.Id)
                        {
                            formula.FirstKey = fieldId;
                        }
                        if (formula.SecondKey == field.Id)
                        {
                            formula.SecondKey = fieldId;
                        }
                        if (formula.ThirdKey == field.Id)
                        {
                            formula.ThirdKey = fieldId;
                        }
                    }
                    // Query columns also take the field's BaseType as their Type.
                    queryColumnList.Where(e => e.FieldId == field.Id).All(e =>
                    {
                        e.FieldId = fieldId;
                        e.Type = field.BaseType;
                        return true;
                    });
                    writeColumnList.Where(e => e.FieldId == field.Id).All(e =>
                    {
                        if (e.FieldId == field.Id)
                        {
                            e.FieldId = fieldId;
                        }
                        return true;
                    });
                    // The field's Id changes only after all references are matched, because each
                    // match compares against the old field.Id. Excel formula text is cleared on
                    // the copy.
                    field.Id = fieldId;
                    field.CreateUser = creator;
                    field.CreateDate = currentTime;
                    field.ExcelFormula = string.Empty;
                    field.RawExcelFormula = string.Empty;
                }
            }
            if (queryFormulaList.Any())
            {
                // One generator is sized for formulas plus all of their columns, sources and
                // relations. The first id of each formula comes from NextAsync, and the child ids
                // come from Next on the same sequence.
                int maxSeq = queryFormulaList.Count + queryColumnList.Count + querySourceList.Count + queryRelationList.Count;
                var generator = CreateGenerator<QueryFormulaEntity>(maxSeq);
                foreach (var option in queryFormulaList)
                {
                    var value = option;
                    value.Id = await generator.NextAsync();
                    foreach (var column in value.Columns)
                    {
                        column.Owner = value.Id;
                        column.Id = generator.Next();
                    }
                    foreach (var source in value.Sources)
                    {
                        var tableSource = source;
                        tableSource.Owner = value.Id;
                        tableSource.Id = generator.Next();
                        // A binding is re-keyed only when the source's id parses and matches a
                        // loaded binding. The binding and each of its variables then get ids from
                        // the distributed provider, and the source is repointed to the new binding
                        // id.
                        BindingEnvironmentEntity existBinding = long.TryParse(tableSource.InputBindingId, out long bid)
                            ? bindingList.FirstOrDefault(e => e.Id == bid) : null;
                        if (existBinding != null)
                        {
                            existBinding.Id = idProvider.NextId();
                            foreach (var environment in existBinding.Variables)
                            {
                                environment.Id = idProvider.NextId();
                                environment.Owner = existBinding.Id;
                            }
                            tableSource.InputBindingId = existBinding.Id.ToString();
                        }
                    }
                    foreach (var relation in value.Relations)
                    {
                        var tableRelation = relation;
                        tableRelation.Owner = value.Id;
                        tableRelation.Id = generator.Next();
                    }
                    value.Owner = entity.Id;
                    value.CreateUser = creator;
                    value.CreateDate = currentTime;
                    // Conversion receives the new sheets and both maps, and runs only for formulas
                    // that have an AST.
                    if (value.AstQuery != null)
                    {
                        ConvertQueryFormulaEntity(value, entity.Children, sheetIdMapping, fieldIdMapping);
                    }
                }
            }
            if (writeFormulaList.Any())
            {
                // Same id scheme as query formulas, but write sources have no binding handling.
                int maxSeq = writeFormulaList.Count + writeColumnList.Count + writeSourceList.Count + writeRelationList.Count;
                var generator = CreateGenerator<WriteFormulaEntity>(maxSeq);
                foreach (var option in writeFormulaList)
                {
                    var value = option;
                    value.Id = await generator.NextAsync();
                    foreach (var column in value.Columns)
                    {
                        column.Owner = value.Id;
                        column.Id = generator.Next();
                    }
                    foreach (var source in value.Sources)
                    {
                        var tableSource = source;
                        tableSource.Owner = value.Id;
                        tableSource.Id = generator.Next();
                    }
                    foreach (var relation in value.Relations)
                    {
                        var tableRelation = relation;
                        tableRelation.Owner = value.Id;
                        tableRelation.Id = generator.Next();
                    }
                    value.Owner = entity.Id;
                    value.CreateUser = creator;
                    value.CreateDate = currentTime;
                    if (value.AstQuery != null)
                    {
                        ConvertUpdateFormulaEntity(value, entity.Children, sheetIdMapping, fieldIdMapping);
                    }
                }
            }
            if (specList.Any())
            {
                var prefix = new StringBuilder(64);
                foreach (var option in specList)
                {
                    var specEntity = option;
                    // A spec's Id is a field id. If a spec references a field that was not copied,
                    // the dictionary indexer throws KeyNotFoundException.
                    specEntity.Id = fieldIdMapping[specEntity.Id];
                    if (!string.IsNullOrEmpty(specEntity.SpecIdMapping))
                    {
                        prefix.Clear().Append(specEntity.SpecIdMapping);
                        var specIdMapping = fieldIdMapping.Aggregate(prefix, (result, mapping) => result.AppendLine()
                        .AppendFormat("/* start {0},{1} */", mapping.Key, mapping.Value)
                        .AppendLine().Append("/* end */"));
                        specEntity.SpecIdMapping = specIdMapping.ToString();
                    }
                    if (specEntity.SpecAstFilter != null)
                    {
                        ConvertFieldSpecEntity(specEntity, entity.Children, sheetIdMapping, fieldIdMapping);
                    }
                }
            }
            // Each copy gets one new reserved query action with fixed values. Its Id comes from
            // its own generator.
            var queryAction = new TemplateActionEntity
            {
                Id = default,
                Owner = entity.Id,
                State = true,
                Reserve = true,
                Name = "查询",
                Alias = "查询",
                ApplyTiming = 5,
                Seq = default,
                Position = 1
            };
            queryAction.Id = await CreateGenerator<TemplateActionEntity>(1).NextAsync();
            // All re-keyed objects are handed to the context here, after every key and reference
            // has been rewritten.
            await AddAsync(queryAction);
            await AddRangeAsync(queryFormulaList);
            await AddRangeAsync(queryColumnList);
            await AddRangeAsync(querySourceList);
            await AddRangeAsync(queryRelationList);
            await AddRangeAsync(bindingList);
            await AddRangeAsync(writeFormulaList);
            await AddRangeAsync(writeColumnList);
            await AddRangeAsync(writeSourceList);
            await AddRangeAsync(writeRelationList);
            await AddRangeAsync(fieldList);
            await AddRangeAsync(sheetList);
            await AddAsync(entity);
            // Specs are added only when there are any.
            if (specList.Any())
            {
                await AddRangeAsync(specList);
            }
            // The template file shares its key with the template, so it is looked up by the source
            // id and given the copy's id, with Version reset to 1.
            var file = await CurrentContext.Set<TemplateFileEntity>().FirstOrDefaultAsync(e => e.Id == id);
            file.Id = entity.Id;
            file.Version = 1;
            try
            {
                // templateId is set to the new id. An existing non-integer token is removed and
                // re-added, and a missing token is added.
                var jsonObj = JObject.Parse(file.TemplateJson);
                var templateToken = jsonObj.GetValue("templateId");
                if (templateToken != null && templateToken.Type == JTokenType.Integer)
                {
                    jsonObj["templateId"] = entity.Id;
                }
                else
                {
                    if (templateToken != null && templateToken.Type != JTokenType.Integer) { jsonObj.Remove("templateId"); }
                    jsonObj.Add("templateId", entity.Id);
                }
                // The JSON is serialized without indentation, and Hash is the MD5 of its UTF-8
                // bytes, so the hash matches the stored text.
                file.TemplateJson = jsonObj.ToString(Newtonsoft.Json.Formatting.None);
                var md5Provider = new System.Security.Cryptography.MD5CryptoServiceProvider();
                file.Hash = md5Provider.ComputeHash(Encoding.UTF8.GetBytes(file.TemplateJson));
            }
            catch (Exception ex)
            {
                // If parsing fails, only a warning is logged, and the file is still added with the
                // new Id but its original JSON and Hash.
                _logger.LogWarning(ex, "Replace templateId token failed.");
            }
            await AddAsync(file);
            await CreateTemplatePermissionAsync(entity.Id);
            // Returns the re-keyed template, whose Children hold the new sheets and fields.
            return entity;
        }
    }
}
