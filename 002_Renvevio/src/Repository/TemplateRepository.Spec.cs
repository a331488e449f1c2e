/*
 * Builds a JSON description of the data specifications bound to a template's fields.
 * GetTemplateSpecAsync collects the field ids that carry a SpecId, loads their
 * TemplateFieldSpecEntity rows, and then loads the detail rows for each specification type with
 * one batched query per type. A merge pass walks the sorted field ids and the sorted spec rows
 * together and turns each row into a JObject keyed by field id. A final pass reads localized
 * failure texts for table specifications and writes them into the objects that were already added
 * to the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    /// <summary>
    /// 模板存储模块
    /// </summary>
    /// <remarks>
    /// 详细描述：模板资料存储模板
    /// </remarks>
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        #region 公开方法
        /// <summary>
        /// 获取指定模板数据配置内容
        /// </summary>
        /// <param name="entities">模板表单资料</param>
        /// <param name="profile">当前登录人资料</param>
        /// <returns>二维表模板数据配置内容</returns>
        public async Task<JObject> GetTemplateSpecAsync(IEnumerable<DataSheetEntity> entities, UserContext profile)
        {
            // select specification   
            var fields = entities.SelectMany(s => s.Children.Where(e => !string.IsNullOrEmpty(e.SpecId))).ToList();
            // Ids are sorted ascending because the merge loop further down needs the same order as
            // fieldSpecs, which is also sorted by Id. At least one child must carry a SpecId, or
            // list.First() further down throws.
            var list = fields.Select(e => e.Id).OrderBy(e => e).ToList();
            // First() throws if entities is empty. The owner of the first sheet is used only in
            // the debug message.
            var templateId = entities.First().Owner;
            // The IsEnabled check skips building the interpolated message when debug logging is
            // off.
            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogDebug($"Getting {list.Count} fields binding specification of template {templateId}");
            // Because the list is sorted, its first and last elements are the smallest and largest
            // ids. Every id in the list lies between them, so the range test in the query returns
            // the same rows as the Contains test alone.
            var minId = list.First();
            // minId and maxId are captured by the query lambdas below, and each later section
            // overwrites them. Each query is awaited with ToListAsync before the next assignment,
            // so it reads its own bounds; a query left deferred would read the later values.
            var maxId = list.Last();
            // query fieldspec
            var fieldSpecs = await CurrentContext.Set<TemplateFieldSpecEntity>().AsNoTracking().Where(e => e.Id >= minId && e.Id <= maxId && list.Contains(e.Id))
                .OrderBy(e => e.Id)
                .Select(e => new TemplateFieldSpecEntity
                {
                    Id = e.Id, SpecType = e.SpecType, SpecId = e.SpecId,
                    SpecIdMapping = e.SpecIdMapping, SpecFilter = e.SpecFilter, Single = e.Single, Cache = e.Cache,
                    SpecDisplay = e.SpecDisplay, InputFields = e.InputFields, UniqueFields = e.UniqueFields,
                    ExeExpression = e.ExeExpression, ExeParam = e.ExeParam, FailTextId = e.FailTextId
                }).ToListAsync();
            // combo
            List<DataSpecComboEntity> combos = null;
            // Both lists stay null when no field uses a drop-down. The lookups in the merge loop
            // use ?. to cope with this.
            List<DataSpecComboNodeEntity> comboNodes = null;
            // The ids of the drop-down specifications are sorted so that First and Last give the
            // range bounds, for example [12, 30, 31] gives the range 12 to 31.
            var combo = fieldSpecs.Where(e => e.SpecType == (int)DataSpecification.DropDown).Select(e => e.SpecId).OrderBy(e => e)
                .ToList();
            if (combo.Any())
            {
                minId = combo.First();
                maxId = combo.Last();
                // Only Id, SourceType and Search are projected. SourceType decides below whether
                // the fixed option nodes are loaded.
                combos = await CurrentContext.Set<DataSpecComboEntity>().AsNoTracking().Where(e =>
                        e.Id >= minId && e.Id <= maxId && combo.Contains(e.Id)).OrderBy(e => e.Id)
                    .Select(e => new DataSpecComboEntity { Id = e.Id, SourceType = e.SourceType, Search = e.Search })
                    .ToListAsync();
                // Node rows are loaded only for combos whose SourceType is 0. Other source types
                // get an empty values array in the merge loop.
                var nodeLimit = combos.Where(e => e.SourceType == 0).Select(e => e.Id).ToList();
                if (nodeLimit.Any())
                {
                    // The ordering by Owner and then Seq keeps each owner's nodes contiguous and
                    // in display order. The SkipWhile/TakeWhile slicing in the merge loop depends
                    // on this; without it, nodes after a foreign owner would be dropped.
                    comboNodes = await CurrentContext.Set<DataSpecComboNodeEntity>().AsNoTracking()
                        .Where(e => nodeLimit.Contains(e.Owner)).OrderBy(e => e.Owner).ThenBy(e => e.Seq).Select(e =>
                            new DataSpecComboNodeEntity { Id = e.Id, Owner = e.Owner, Item = e.Item }).ToListAsync();
                }
            }

            // list
            List<DataSpecListEntity> tables = null;
            // Column rows for table specifications are kept in a separate list and sliced per
            // owner later.
            List<DataSpecListFieldEntity> tableColumns = null;
            var table = fieldSpecs.Where(e => e.SpecType == (int)DataSpecification.TableList).Select(e => e.SpecId).OrderBy(e => e)
                .ToList();
            if (table.Any())
            {
                minId = table.First();
                maxId = table.Last();
                // Only rows with State set are loaded, so a table specification whose State is
                // false yields no specification object for its field.
                tables = await CurrentContext.Set<DataSpecListEntity>().AsNoTracking()
                    .Where(e => e.State && e.Id >= minId && e.Id <= maxId && table.Contains(e.Id)).OrderBy(e => e.Id)
                    .Select(e => new DataSpecListEntity { Id = e.Id, ResultOneRow = e.ResultOneRow }).ToListAsync();
                // Columns are not filtered by State and are loaded for every requested table id.
                // They are ordered by Owner and Seq so that each table's columns form one
                // contiguous, ordered run.
                tableColumns = await CurrentContext.Set<DataSpecListFieldEntity>().AsNoTracking()
                    .Where(e => table.Contains(e.Owner)).OrderBy(e => e.Owner).ThenBy(e => e.Seq).Select(e =>
                        new DataSpecListFieldEntity
                        {
                            Id = e.Id, Owner = e.Owner, Name = e.Name, Hide = e.Hide, Seq = e.Seq
                        }).ToListAsync();
            }
            // serial
            List<DataSpecSerialEntity> serials = null;
            var serial = fieldSpecs.Where(e => e.SpecType == (int)DataSpecification.AutoNumbering).Select(e => e.SpecId).OrderBy(e => e)
                .ToList();
            if (serial.Any())
            {
                minId = serial.First();
                maxId = serial.Last();
                // For auto-numbering only IsSaveActive is needed; it becomes the saveActive key.
                serials = await CurrentContext.Set<DataSpecSerialEntity>().AsNoTracking()
                    .Where(e => e.Id >= minId && e.Id <= maxId && serial.Contains(e.Id)).OrderBy(e => e.Id)
                    .Select(e => new DataSpecSerialEntity { Id = e.Id, IsSaveActive = e.IsSaveActive }).ToListAsync();
            }
            // switch
            List<DataSpecSwitchEntity> switches = null;
            var @switch = fieldSpecs.Where(e => e.SpecType == (int)DataSpecification.Switch).Select(e => e.SpecId).OrderBy(e => e)
                .ToList();
            if (@switch.Any())
            {
                minId = @switch.First();
                maxId = @switch.Last();
                // Switch specifications carry their open and close values, default, label flag and
                // theme, which are copied into the output one to one.
                switches = await CurrentContext.Set<DataSpecSwitchEntity>().AsNoTracking()
                    .Where(e => e.Id >= minId && e.Id <= maxId && @switch.Contains(e.Id)).OrderBy(e => e.Id)
                    .Select(e => new DataSpecSwitchEntity
                    {
                        Id = e.Id, OpenValue = e.OpenValue, CloseValue = e.CloseValue,
                        Default = e.Default, ShowLabel = e.ShowLabel, Theme = e.Theme
                    }).ToListAsync();
            }
            // datetime
            List<DataSpecDatetimeEntity> dates = null;
            var @datetime = fieldSpecs.Where(e => e.SpecType == (int)DataSpecification.Datetime).Select(e => e.SpecId).OrderBy(e => e)
                .ToList();
            if (@datetime.Any())
            {
                minId = @datetime.First();
                maxId = @datetime.Last();
                // Only DateType is loaded; the date mapping comes from the field spec row, not
                // from this table.
                dates = await CurrentContext.Set<DataSpecDatetimeEntity>().AsNoTracking()
                    .Where(e => e.Id >= minId && e.Id <= maxId && @datetime.Contains(e.Id)).OrderBy(e => e.Id)
                    .Select(e => new DataSpecDatetimeEntity
                    {
                        Id = e.Id, DateType = e.DateType
                    }).ToListAsync();
            }

            // score
            List<DataSpecScoreEntity> scores = null;
            var score = fieldSpecs.Where(e => e.SpecType == (int)DataSpecification.Score).Select(e => e.SpecId).OrderBy(e => e)
                .ToList();
            if (score.Any())
            {
                minId = score.First();
                maxId = score.Last();
                // Only ScoreType is projected; the display value comes from the field spec row.
                scores = await CurrentContext.Set<DataSpecScoreEntity>().AsNoTracking()
                    .Where(e => e.Id >= minId && e.Id <= maxId && score.Contains(e.Id)).OrderBy(e => e.Id).Select(e =>
                        new DataSpecScoreEntity
                        {
                            Id = e.Id, ScoreType = e.ScoreType
                        }).ToListAsync();
            }
            // check
            List<DataSpecCheckEntity> checks = null;
            List<DataSpecCheckNodeEntity> checkNodes = null;
            var check = fieldSpecs.Where(e => e.SpecType == (int)DataSpecification.Check).Select(e => e.SpecId).OrderBy(e => e)
                .ToList();
            if (check.Any())
            {
                minId = check.First();
                maxId = check.Last();
                // This mirrors the drop-down section: SourceType 0 means the items come from the
                // node table loaded next.
                checks = await CurrentContext.Set<DataSpecCheckEntity>().AsNoTracking()
                    .Where(e => e.Id >= minId && e.Id <= maxId && check.Contains(e.Id)).OrderBy(e => e.Id)
                    .Select(e => new DataSpecCheckEntity
                    {
                        Id = e.Id, SourceType = e.SourceType, Theme = e.Theme
                    }).ToListAsync();
                var nodeLimit = checks.Where(e => e.SourceType == 0).Select(e => e.Id).ToList();
                if (nodeLimit.Any())
                {
                    // Ordering by Owner and then Seq again makes each owner's nodes contiguous for
                    // the slicing in the merge loop.
                    checkNodes = await CurrentContext.Set<DataSpecCheckNodeEntity>().AsNoTracking()
                        .Where(e => nodeLimit.Contains(e.Owner)).OrderBy(e => e.Owner).ThenBy(e => e.Seq).Select(e =>
                            new DataSpecCheckNodeEntity { Id = e.Id, Owner = e.Owner, Item = e.Item }).ToListAsync();
                }
            }

            // progress
            List<DataSpecProgressEntity> progresses = null;
            var progress = fieldSpecs.Where(e => e.SpecType == (int) DataSpecification.ProgressBar).Select(e => e.SpecId)
                .OrderBy(e => e).ToList();
            if (progress.Any())
            {
                minId = progress.First();
                maxId = progress.Last();
                // Only BarType is loaded; the display value comes from the field spec row.
                progresses = await CurrentContext.Set<DataSpecProgressEntity>().AsNoTracking()
                    .Where(e => e.Id >= minId && e.Id <= maxId && progress.Contains(e.Id)).OrderBy(e => e.Id)
                    .Select(e => new DataSpecProgressEntity
                    {
                        Id = e.Id, BarType = e.BarType
                    }).ToListAsync();
            }

            // tree
            List<DataSpecTreeEntity> trees = null;
            List<DataSpecTreeFieldEntity> treeFields = null;
            var tree = fieldSpecs.Where(e => e.SpecType == (int)DataSpecification.Tree).Select(e => e.SpecId).OrderBy(e => e)
                .ToList();
            if (tree.Any())
            {
                minId = tree.First();
                maxId = tree.Last();
                // Like the table section, only rows with State set are loaded, so an inactive tree
                // produces no specification.
                trees = await CurrentContext.Set<DataSpecTreeEntity>().AsNoTracking()
                    .Where(e => e.State && e.Id >= minId && e.Id <= maxId && tree.Contains(e.Id)).OrderBy(e => e.Id).Select(e =>
                        new DataSpecTreeEntity { Id = e.Id, Distinct = e.Distinct, SubType = e.SubType, MidEnable = e.MidEnable }).ToListAsync();
                // Tree fields are ordered by Owner and then Seq so that each tree's nodes can be
                // sliced in one contiguous run.
                treeFields = await (from e in CurrentContext.Set<DataSpecTreeFieldEntity>().AsNoTracking()
                    where tree.Contains(e.Owner)
                    orderby e.Owner, e.Seq
                    select new DataSpecTreeFieldEntity
                    {
                        Id = e.Id, Owner = e.Owner, Name = e.Name, Seq = e.Seq, Level = e.Level,
                        Parent = e.Parent, Child = e.Child, Show = e.Show, Option = e.Option
                    }).ToListAsync();
            }

            // The counts logged are the numbers of spec ids per type, not the numbers of rows
            // returned.
            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogDebug($"drop {combo.Count}, table list {table.Count}, serial {serial.Count}, switch {@switch.Count} date {datetime.Count} ," +
                                 $"check {check.Count},progress {progress.Count}");
            // The result maps each field id, as a string, to an array of specification objects.
            // Ids without spec rows get an empty array.
            var mapping = new JObject();
            // query each part 
            var details = new JObject();
            // The time is taken once, so every Date or DateTime system variable in one call shows
            // the same moment.
            var now = DateTime.Now;
            // Maps a field id to the FailTextId of its first table specification; this drives the
            // localization pass after the loop.
            var config = new Dictionary<int, int>();
            // Holds the first specification object added for each field id. These are the same
            // instances placed in the children arrays, so later edits through this dictionary
            // change the returned mapping.
            var result = new Dictionary<int, JObject>();
            // A cursor into fieldSpecs that only moves forward across all ids; the loop is a merge
            // of two ascending sequences.
            var index = 0;
            // Example: list [3, 5, 9] and fieldSpecs ids [3, 9]. Id 3 consumes row 0. Id 5 meets
            // row 9 and stops at once, so it gets an empty array. Id 9 consumes row 1. Distinct
            // keeps a repeated field id from being processed twice.
            foreach (var id1 in list.Distinct())
            {
                var children = new JArray();
                // The loop consumes every consecutive spec row whose Id equals the current field
                // id. It stops at the first row of a larger id, which then waits for its own field
                // id.
                while (index < fieldSpecs.Count)
                {
                    // fieldSpecs is a List, so ElementAt uses the indexer rather than enumerating.
                    var fieldspec = fieldSpecs.ElementAt(index);
                    if (fieldspec.Id != id1) break;
                    index++;
                    // Stays null when no detail row matches the spec id or the type is unknown;
                    // such rows add nothing to the output.
                    JObject specification = null;
                    // Set only for drop-down, tree, table and check specifications; only those
                    // receive the params array of input field ids.
                    var iscached = false;
                    switch (fieldspec.SpecType)
                    {
                        // 系统参数
                        case (int)DataSpecification.SystemVariable:
                            // 系统参数
                            var inner = string.Empty;
                            // Stays null in every case except a positive Signature.
                            JObject gain = null;
                            // A SpecId that matches no case leaves inner empty and gain null, so
                            // the value written below is null.
                            switch (fieldspec.SpecId)
                            {
                                // 当前登录人名称
                                case (int) SysInnerParams.Name: {
                                    inner = profile.Name;
                                    break;
                                }
                                // 登陆人帐号
                                case (int)SysInnerParams.LoginName: {
                                    inner = profile.LoginName;
                                    break;
                                }
                                // 当前日期
                                case (int) SysInnerParams.Date: {
                                    // The slash in a custom .NET format string is replaced by the
                                    // current culture's date separator, so the exact text depends
                                    // on the culture.
                                    inner = now.ToString("yyyy/MM/dd");
                                    break;
                                }
                                // 当前时间
                                case (int) SysInnerParams.DateTime: {
                                    // HH gives a 24-hour clock; the date part follows the same
                                    // culture rule as the date-only case.
                                    inner = now.ToString("yyyy/MM/dd HH:mm:ss");
                                    break;
                                }
                                // 部门名称
                                case (int)SysInnerParams.Department: {
                                    inner = profile.DeptName;
                                    break;
                                }
                                case (int)SysInnerParams.DepartmentId: {
                                    inner = profile.DeptId.ToString();
                                    break;
                                }
                                case (int)SysInnerParams.Roles: {
                                    inner = profile.Roles;
                                    break;
                                }
                                // profile.Id
                                case (int)SysInnerParams.ProfileId: {
                                    inner =profile.Id.ToString();
                                    break;
                                }
                                // bspsign
                                case (int)SysInnerParams.Signature: {
                                    // A Signature of zero or less produces no data object, so the
                                    // value ends up null.
                                    if (profile.Signature > 0)
                                    {
                                        // The signature is returned as a one-element data array
                                        // holding its id and a fixed display name.
                                        gain = new JObject { ["data"] = new JArray{
                                            new JObject {
                                                ["id"] = profile.Signature,
                                                ["name"] = "签名"
                                            }
                                        } };
                                    }
                                    break;
                                }
                            }
                            specification = new JObject();
                            // A non-empty string wins; otherwise the structured gain object, or
                            // null, becomes the value.
                            if (inner != string.Empty)
                                specification["value"] = inner;
                            else
                                specification["value"] = gain;
                            break;
                        // 元数据
                        case (int)DataSpecification.DropDown: {
                            // combos is null only when no field uses a drop-down. A spec id with
                            // no combo row gives null here, and the field gets no entry.
                            var comboSpec = combos?.FirstOrDefault(e => e.Id == fieldspec.SpecId);
                            if (comboSpec != null)
                            {
                                var values = Enumerable.Empty<object>();
                                if (comboSpec.SourceType == 0)
                                {
                                    // Takes the run of nodes whose Owner equals this spec id; the
                                    // ?? covers the case where no SourceType 0 combo loaded any
                                    // nodes. Example: owners [4, 4, 7, 7, 7] with spec id 7 skip
                                    // two rows and take three.
                                    values = comboNodes?.SkipWhile(e => e.Owner != fieldspec.SpecId)
                                        .TakeWhile(e => e.Owner == fieldspec.SpecId).Select(e => e.Item) ??
                                             Enumerable.Empty<object>();
                                }
                                specification = new JObject
                                {
                                    ["source"] = comboSpec.SourceType,
                                    ["values"] = JArray.FromObject(values.ToArray()),
                                    ["search"] = comboSpec.Search
                                };
                                iscached = true;
                            }
                            break;
                        }
                        // 树
                        case (int)DataSpecification.Tree: {
                            var treeSpec = trees?.FirstOrDefault(e => e.Id == fieldspec.SpecId);
                            if (treeSpec != null)
                            {
                                // Each tree field row becomes an object with its level, parent,
                                // child, show and option values. Slicing works as for drop-down
                                // nodes.
                                IEnumerable<object> columns = treeFields?.SkipWhile(e => e.Owner != fieldspec.SpecId)
                                    .TakeWhile(e => e.Owner == fieldspec.SpecId).Select(e => new JObject
                                    {
                                        ["id"] = e.Id,
                                        ["name"] = e.Name,
                                        ["seq"] = e.Seq,
                                        ["level"] = e.Level,
                                        ["parent"] = e.Parent,
                                        ["child"] = e.Child,
                                        ["show"] = e.Show,
                                        ["option"] = e.Option
                                    });
                                var cols = columns ?? Enumerable.Empty<object>();
                                // SpecIdMapping is a semicolon-separated list, and empty segments
                                // are removed. A null mapping becomes an empty sequence below.
                                var outputmapping = fieldspec.SpecIdMapping?.Split(';', StringSplitOptions.RemoveEmptyEntries);
                                // The predicate passed here is true only when both the from and
                                // dest numbers are positive.
                                var jmapping = BuildOutputMapping(outputmapping ?? Enumerable.Empty<string>(), (from, dest) => from > 0 && dest > 0);
                                specification = new JObject
                                {
                                    ["columns"] = JArray.FromObject(cols.ToArray()),
                                    ["mapping"] = jmapping,
                                    ["subtype"] = treeSpec.SubType,
                                    ["midenable"] = treeSpec.MidEnable
                                };
                                iscached = true;
                            }
                            break;
                        }
                        // 表
                        case (int)DataSpecification.TableList: {
                            // tables holds only rows with State set, so an inactive table yields
                            // null here and the field gets no table entry.
                            var list1 = tables?.FirstOrDefault(e => e.Id == fieldspec.SpecId);
                            if (list1 != null)
                            {
                                IEnumerable<object> columns = tableColumns?.SkipWhile(e => e.Owner != fieldspec.SpecId)
                                    .TakeWhile(e => e.Owner == fieldspec.SpecId).Select(e => new JObject
                                    {
                                        ["id"] = e.Id,
                                        ["name"] = e.Name,
                                        ["hide"] = e.Hide,
                                        ["seq"] = e.Seq
                                    });
                                var cols = columns ?? Enumerable.Empty<object>();
                                var outputmapping = fieldspec.SpecIdMapping?.Split(';', StringSplitOptions.RemoveEmptyEntries);
                                // The same positive-pair predicate is used as for trees and QR
                                // codes.
                                var jmapping = BuildOutputMapping(outputmapping ?? Enumerable.Empty<string>(), (from, dest) => from > 0 && dest > 0);
                                // specification values
                                specification = new JObject
                                {
                                    ["oneRow"] = list1.ResultOneRow,
                                    ["columns"] = JArray.FromObject(cols.ToArray()),
                                    ["mapping"] = jmapping,
                                    // 唯一列
                                    ["unique"] = JArray.FromObject(fieldspec.UniqueFields.SplitAndParseNumber()),
                                    ["condition"] = fieldspec.ExeExpression,
                                    ["conditionParam"] = fieldspec.ExeParam.TryParseAsObject(),
                                };
                                // 表格增加返回值对应的国际化条目
                                iscached = true;
                                // TryAdd keeps the first table FailTextId seen for a field id;
                                // later table specs of the same field do not replace it.
                                if (fieldspec.FailTextId.HasValue)
                                {
                                    config.TryAdd(id1, fieldspec.FailTextId.Value);
                                }
                            }
                            break;
                        }
                        // 序号生成器
                        case (int)DataSpecification.AutoNumbering:
                        {
                            // The auto-numbering specification has no mapping and no params; it
                            // only reports whether numbering is active on save.
                            var serial1 = serials?.FirstOrDefault(e => e.Id == fieldspec.SpecId);
                            if (serial1 != null)
                            {
                                specification = new JObject
                                {
                                    ["saveActive"] = (serial1.IsSaveActive)
                                };
                            }
                            break;
                        }
                        // 选项组
                        case (int)DataSpecification.Switch:{
                            // The values of the matching switch row are copied into the output
                            // unchanged.
                            var s = switches?.FirstOrDefault(e => e.Id == fieldspec.SpecId);
                            if (s != null)
                            {
                                specification = new JObject
                                {
                                    ["openValue"] = s.OpenValue,
                                    ["closeValue"] = s.CloseValue,
                                    ["default"] = s.Default,
                                    ["showLabel"] = s.ShowLabel,
                                    ["theme"] = s.Theme
                                };
                            }
                            break;
                        }
                        // 时间
                        case (int)DataSpecification.Datetime:{
                            var dateSpec = dates?.FirstOrDefault(e => e.Id == fieldspec.SpecId);
                            if (dateSpec != null)
                            {
                                // By default the empty details object is used. A JToken that
                                // already has a parent is cloned when it is assigned again, so
                                // each date specification gets its own empty object.
                                var jmapping = details;
                                // A mapping is built only when the field is not single and
                                // SpecIdMapping has content.
                                if (!fieldspec.Single && !string.IsNullOrEmpty(fieldspec.SpecIdMapping))
                                {
                                    var outputmapping = fieldspec.SpecIdMapping?.Split(';', StringSplitOptions.RemoveEmptyEntries);
                                    // Unlike the other mappings, this predicate accepts any pair
                                    // whose from value is 1 or 2, whatever dest is.
                                    jmapping = BuildOutputMapping(outputmapping ?? Enumerable.Empty<string>(), (from, dest) => from == 1 || from == 2);
                                }
                                specification = new JObject
                                {
                                    ["dateType"] = dateSpec.DateType,
                                    ["mapping"] = jmapping
                                };
                            }
                            break;
                        }
                        // 核审
                        case (int)DataSpecification.Check:{
                            // Built the same way as a drop-down, but carries theme instead of
                            // search.
                            var checkSpec = checks?.FirstOrDefault(e => e.Id == fieldspec.SpecId);
                            if (checkSpec != null)
                            {
                                var jnode = Enumerable.Empty<object>();
                                if (checkSpec.SourceType == 0)
                                {
                                    // Takes this owner's contiguous run of check nodes in Seq
                                    // order, or an empty sequence when none were loaded.
                                    jnode = checkNodes?.SkipWhile(e => e.Owner != fieldspec.SpecId)
                                        .TakeWhile(e => e.Owner == fieldspec.SpecId).Select(e => e.Item) ??
                                            Enumerable.Empty<object>();
                                }
                                specification = new JObject
                                {
                                    ["source"] = checkSpec.SourceType,
                                    ["values"] = JArray.FromObject(jnode.ToArray()),
                                    ["theme"] = checkSpec.Theme
                                };
                                iscached = true;
                            }
                            break;
                        }
                        case (int)DataSpecification.ProgressBar:{
                            // Progress and score specifications take their display value from the
                            // field spec row and their type from the detail row.
                            var progressSpec = progresses?.FirstOrDefault(e => e.Id == fieldspec.SpecId);
                            if (progressSpec != null)
                            {
                                specification = new JObject
                                {
                                    ["display"] = fieldspec.SpecDisplay,
                                    ["bartype"] = progressSpec.BarType
                                };
                            }
                            break;
                        }
                        case (int)DataSpecification.Score: {
                            var scoreSpec = scores?.FirstOrDefault(e => e.Id == fieldspec.SpecId);
                            if (scoreSpec != null)
                            {
                                specification = new JObject
                                {
                                    ["display"] = fieldspec.SpecDisplay,
                                    ["scoretype"] = scoreSpec.ScoreType
                                };
                            }
                            break;
                        }
                        case (int)DataSpecification.QrCode: {
                            // A QR code needs no detail table, so every QrCode row produces a
                            // specification, even one with an empty mapping.
                            var outputmapping = fieldspec.SpecIdMapping?.Split(';', StringSplitOptions.RemoveEmptyEntries);
                            var jmapping = BuildOutputMapping(outputmapping ?? Enumerable.Empty<string>(), (from, dest) => from > 0 && dest > 0);
                            specification = new JObject()
                            {
                                ["display"] = fieldspec.SpecDisplay,
                                ["mapping"] = jmapping
                            };
                            break;
                        }
                        default: {
                            // An ArgumentOutOfRangeException instance is passed to the logger
                            // without being thrown. The loop goes on, and this row adds nothing
                            // because specification stays null.
                            _logger.LogWarning(new ArgumentOutOfRangeException(nameof(fieldspec.SpecType)),
                                $@"field spec type value {fieldspec.SpecType}");
                            break;
                        }
                    }

                    if (specification != null)
                    {
                        // These keys are common to every specification object, whatever its type.
                        specification["specId"] = fieldspec.SpecId;
                        specification["specType"] = fieldspec.SpecType;
                        specification["single"] = fieldspec.Single;
                        specification["cache"] = fieldspec.Cache;
                        // Every object starts with an empty failtext; only table specifications
                        // with a resolved text get it filled in after the loop.
                        specification["failtext"] = string.Empty;
                        if (iscached)
                        {
                            var inputfields = Enumerable.Empty<int>();
                            // A null or empty InputFields gives an empty params array rather than
                            // a missing key.
                            if (!string.IsNullOrEmpty(fieldspec.InputFields))
                            {
                                inputfields = fieldspec.InputFields.SplitAndParseNumber();
                            }
                            specification["params"] = JArray.FromObject(inputfields);
                        }
                        // A freshly built JObject has no parent, so JArray.Add stores this same
                        // instance. Writes made later through result therefore appear in the
                        // returned mapping.
                        children.Add(specification);
                        // 加入对应的表格
                        result.TryAdd(id1, specification);
                    }
                }

                // Even a field with no matching spec rows gets a key here, with an empty array.
                mapping[id1.ToString()] = children;
            }
            
            if (config.Any())
            {
                // Loads only the texts whose ids appear in config, keyed by text id.
                var texts =
                    await EntityQuery<NameValuePair_zhcn>().Where(e => config.Values.Contains(e.Id))
                        .ToDictionaryAsync(e => e.Id, e => e.Value);
                // A text id with no row, or a field id missing from result, is skipped and leaves
                // failtext empty.
                foreach (var kv in config)
                {
                    if (texts.TryGetValue(kv.Value, out var value)
                    && result.TryGetValue(kv.Key, out var jo))
                    {
                        // This writes into the first specification stored for the field, which is
                        // the same object held in the mapping's array for that id.
                        jo["failtext"] = value;
                    }
                }
            } 
            // The mapping is keyed by field id string, and each value is an array of specification
            // objects.
            return mapping;
        }
        #endregion
    }
}
