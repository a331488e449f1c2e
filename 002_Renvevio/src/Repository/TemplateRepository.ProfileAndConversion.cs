/*
 * Fills a caller's user context with profile data and remaps template artifacts from old sheet and
 * field ids to new ones. The profile is built from a chain of no-tracking lookups: the user, the
 * user's permissions, the roles and departments behind them, and the user's primary department.
 * The conversion methods share one pattern. Compressed expression trees are decompressed, passed
 * to the expression tree convertor together with the sheet and field maps, and compressed back.
 * JSON and delimited id strings are then rewritten through the same maps. A separate helper
 * rewrites bracketed sheet and field display names in SQL text to physical table and column names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Dynamic;
using System.Text;
using System.Threading.Tasks;

namespace Renvevio.Repository {
    public partial class TemplateRepository : RepositoryBase , Interfaces.ITemplateRepository {
        #region user roles
        /// <summary>
        /// Returns with the context untouched if the argument is not a UserContext, or if the user,
        /// the primary org row or its department is missing. Every assignment happens at the end,
        /// so the context is never left half filled.
        /// </summary>
        public async Task GetCurrentProfile(object profile) {
            if (!(profile is DomainModels.UserContext uc)) return;            
            var user = await CurrentContext.Set<DomainModels.UserEntity>().Where(e => e.Id == uc.Id).Select(e => new DomainModels.UserEntity
            {
                Id = e.Id,
                Name = e.Name,
                LoginName = e.LoginName
            }).AsNoTracking().FirstOrDefaultAsync();
            if (user == null) return;

            var pssQuery = CurrentContext.Set<DomainModels.UserPermissionEntity>().AsQueryable();
            var permissions = await pssQuery.Where(e => e.UserId == user.Id).Select(e => new DomainModels.UserPermissionEntity{PermissionId = e.PermissionId}).AsNoTracking().ToListAsync();
            var permissionIds = permissions.Select(s => s.PermissionId).ToList();            
            var permissionRolesQuery = CurrentContext.Set<DomainModels.PermissionEntity>().AsQueryable();
            // An empty permission id list matches no rows, so the user then gets empty role and
            // part-time department strings rather than an early return.
            var permissionRoles = await permissionRolesQuery.Where(e => permissionIds.Contains(e.Id)).Select(e => new DomainModels.PermissionEntity{RoleId = e.RoleId, DeptId = e.DeptId}).AsNoTracking().ToListAsync();
            
            var orgQuery = CurrentContext.Set<DomainModels.UserOrgEntity>().AsQueryable();
            // Only the first matching org row is read, and its DeptId is treated as the primary
            // department.
            var org = await orgQuery.Where(e => e.UserId == user.Id).Select(e => new DomainModels.UserOrgEntity { DeptId = e.DeptId}).AsNoTracking().FirstOrDefaultAsync();
            if (org == null) return;

            var roleQuery = CurrentContext.Set<DomainModels.RoleEntity>().AsQueryable();
            var roleIds = permissionRoles.Select(s => s.RoleId).ToList();            
            var roles = await roleQuery.Where(e => roleIds.Contains(e.Id)).Select(e => new DomainModels.RoleEntity { Name = e.Name }).AsNoTracking().ToListAsync();
            
            var deptmentQuery = CurrentContext.Set<DomainModels.DepartmentEntity>().AsQueryable();
            var deptment = await deptmentQuery.Where(e => e.Id == org.DeptId).Select(e => new DomainModels.DepartmentEntity
            {
                Id = e.Id,
                Name = e.Name,
                Code = e.Code
            }).AsNoTracking().FirstOrDefaultAsync();
            if (deptment == null) return;
            
            // Part-time departments are the permission departments other than the primary one.
            // With primary dept 3 and permission DeptIds 3, 5, 5, this gives [5, 5], and the IN
            // query returns department 5 once.
            var partTimeDeptIds = permissionRoles.Where(e => e.DeptId != org.DeptId).Select(e => e.DeptId).ToList();
            var partTimeDepts = await deptmentQuery.Where(e => partTimeDeptIds.Contains(e.Id)).Select(e => new DomainModels.DepartmentEntity
            {
                Id = e.Id,
                Name = e.Name,
                Code = e.Code
            }).ToListAsync();
            if (partTimeDepts == null) return;

            uc.Name = user.Name;
            uc.LoginName = user.LoginName;
            // Roles holds distinct role names from the lookup, but PermissionRoles joins the
            // RoleId of every permission row, so ids 2, 2 give "2,2".
            uc.Roles = String.Join(',', roles.Select(e => e.Name).ToList());
            uc.PermissionRoles = String.Join(',', permissionRoles.Select(e => e.RoleId).ToList());
            uc.DeptId = deptment.Id;
            uc.DeptName = deptment.Name;
            uc.DeptCode = deptment.Code;
            uc.PartTimeDeptName = String.Join(',', partTimeDepts.Select(e => e.Name).ToList());
        }
        #endregion

        #region management template
        /// <summary>
        /// Rewrites the builder in place and returns the same instance. Each
        /// "[SheetName].[FieldName]" becomes "[TableName].[Column]", and each remaining
        /// "[SheetName]" becomes "[TableName]".
        /// </summary>
        async Task<StringBuilder> TranslateTableFieldName(StringBuilder builder, ICollection<int> tableList) {
            // An empty id list skips both queries.
            if (!tableList.Any()) return builder;
            var tables = await CurrentContext.Set<DomainModels.DataSheetEntity>().AsQueryable().Where(e => tableList.Contains(e.Id)).Select(e => new DomainModels.DataSheetEntity {
                Id = e.Id,
                Owner = e.Owner,
                Name = e.Name,
                TableName = e.TableName,
                Type = e.Type
            }).AsNoTracking().ToListAsync();
            if (!tables.Any()) return builder;

            // These are sheet ids, matched against the field Owner column to load every field of
            // the selected sheets in one query.
            var owners = tables.Select(e => e.Id).ToList();
            var allField = await CurrentContext.Set<DomainModels.DataFieldEntity>().AsQueryable()
            .Where(e => owners.Contains(e.Owner))
            .OrderBy(e => e.Owner)
            .ThenBy(e => e.Seq)
            .Select(e => new DomainModels.DataFieldEntity {
                Id = e.Id,
                Owner = e.Owner,
                Name = e.Name,
                Column = e.Column,
                BaseType = e.BaseType
            }).AsNoTracking().ToListAsync();
            // Field replacements must run before the bare sheet replacement. If "[Sales]" were
            // replaced first, "[Sales].[Amount]" would become "[t_sales].[Amount]" and the field
            // pattern could no longer match.
            foreach(var table in tables) {
                foreach(var field in allField.Where(e => e.Owner == table.Id)) {
                    builder.Replace($"[{table.Name}].[{field.Name}]", $"[{table.TableName}].[{field.Column}]");
                }
                builder.Replace($"[{table.Name}]", $"[{table.TableName}]");
            }
            return builder;
        }

        /// <summary>
        /// Builds an inverted map from "key_value" strings. "12_34" yields the property "34" with
        /// value 12. Empty strings, entries with fewer than two parts and non-integer parts are
        /// skipped. Parts after the second are ignored.
        /// </summary>
        static JObject BuildOutputMapping(IEnumerable<string> pairs, Func<int, int, bool> filter = null) {
            var mappings = new Newtonsoft.Json.Linq.JObject();
            foreach(var pair in pairs) {
                if (String.IsNullOrEmpty(pair)) continue;
                // RemoveEmptyEntries drops empty pieces, so "_12__34" still parses as 12 and 34.
                var values = pair.Split('_', StringSplitOptions.RemoveEmptyEntries);
                if (values.Length < 2 || 
                    !Int32.TryParse(values[0], out int key) || 
                    !Int32.TryParse(values[1], out int value)) continue;
                // The filter receives (key, value) and drops the pair when it returns false.
                if (filter != null && !filter(key, value)) continue;
                // A repeated value overwrites the earlier key, so the last pair wins.
                mappings[value.ToString()] = key;
            }
            return mappings;
        }

        void ConvertQueryFormulaEntity(DomainModels.QueryFormulaEntity entity
        , IList<DomainModels.DataSheetEntity> datasheets
        , IReadOnlyDictionary<int, int> sheetmap
        , IReadOnlyDictionary<int, int> fieldMap) {
            
            const DomainModels.ExpressionPart expression = 
                DomainModels.ExpressionPart.Query
                | DomainModels.ExpressionPart.Condition
                | DomainModels.ExpressionPart.Where
                | DomainModels.ExpressionPart.Having;

            // The expression parts must be decompressed before AstPackage is read, and compressed
            // again after conversion so the entity stores the remapped trees.
            SqlAbstractSyntaxTree.DecompressExpression(entity.ExpressionInfo(), expression);
            var package = entity.AstPackage();
            // Where, Having, Condition, every relation condition and every column expression are
            // converted without datasheets. Only the Query tree is converted with them.
            var filter = new List<dynamic> { package.Where, package.Having, package.Condition };
            filter.AddRange(entity.Relations.Select(e => e.AstPackage().Condition));
            filter.AddRange(entity.Columns.Select(e => e.AstPackage().Expression));

            // Replaces an integer-valued property with its mapped field id, for example fieldId 7
            // with fieldMap {7→21} becomes "fieldId":21. Missing, non-integer or unmapped values
            // are left as they are.
            void update(JProperty e) {
                if ( e == null 
                || e.Value.Type != JTokenType.Integer 
                || !fieldMap.TryGetValue(e.Value.Value<int>(), out int sub)) return;
                e.Replace(new Newtonsoft.Json.Linq.JProperty(e.Name, sub));
            }

            _expressionTreeConvertor.Convert(sheetmap, fieldMap, null, filter);
            _expressionTreeConvertor.Convert(sheetmap, fieldMap, datasheets, new object[]{package.Query});
            SqlAbstractSyntaxTree.CompressExpression(entity.ExpressionInfo(), expression);

            try {
                // Both parameters share one try, so a failure on ConditionParam resets InputParam
                // to "{}" as well, even if it was already converted.
                var inputs = JsonConvert.DeserializeObject<Dictionary<int, List<int>>>(entity.InputParam);
                inputs = ConvertMappingIdObject(inputs, sheetmap, fieldMap);
                entity.InputParam = JsonConvert.SerializeObject(inputs, Formatting.None);
                inputs = ConvertMappingIdObject(JsonConvert.DeserializeObject<Dictionary<int, List<int>>>(entity.ConditionParam), sheetmap, fieldMap);
                entity.ConditionParam = JsonConvert.SerializeObject(inputs, Formatting.None);
            } catch(Exception ex) {
                _logger.LogWarning(ex, $"Parse formula input param as Dictionary<int,List<int>> failed, value=[{entity.InputParam}]");
                entity.InputParam = "{}";
                entity.ConditionParam = "{}";
            }

            try {
                // Cast<JObject> throws on any array element that is not an object, which sends the
                // whole set to the catch and resets it to "[]".
                var classifies = Newtonsoft.Json.Linq.JArray.Parse(entity.ClassifySet);
                foreach(var item in (classifies as System.Collections.IEnumerable).Cast<Newtonsoft.Json.Linq.JObject>().Where(e => e != null)) {
                    update(item.Property("fieldId"));
                    update(item.Property("labelPosition"));
                                    
                    var summarys = item.Property("summary");
                    // Objects without a summary array keep only their fieldId and labelPosition
                    // updates.
                    if (summarys == null || summarys.Value.Type != JTokenType.Array) continue;
                    var json = summarys.Value as Newtonsoft.Json.Linq.JArray; if (json == null) continue;
                    foreach(var stat in (json as System.Collections.IEnumerable).Cast<Newtonsoft.Json.Linq.JObject>().Where(e => e != null)) {
                        update(stat.Property("fieldId"));
                    }
                }                
                entity.ClassifySet = JsonConvert.SerializeObject(classifies, Formatting.None);
            } catch(Exception ex) {
                _logger.LogWarning(ex, $"Parse formula classify param failed, value=[{entity.ClassifySet}]");
                entity.ClassifySet = "[]";
            }
            
            entity.ConditionRefenence = ConvertMappingIdString(entity.ConditionRefenence, fieldMap, true, false);
            entity.ReferenceFields = ConvertMappingIdString(entity.ReferenceFields, fieldMap, true, false);
            entity.MatchFields = ConvertMappingIdString(entity.MatchFields, fieldMap, false, true);
            entity.FillingFields = ConvertMappingIdString(entity.FillingFields, fieldMap, false, true);
            entity.TriggerFields = ConvertMappingIdString(entity.TriggerFields, fieldMap, false, true);
        }

        /// <summary>
        /// Follows the same decompress, convert and compress sequence as the query formula, with
        /// InputParam remapped inline and no classify or condition parameters.
        /// </summary>
        void ConvertUpdateFormulaEntity(DomainModels.WriteFormulaEntity entity
        , IList<DomainModels.DataSheetEntity> datasheets
        , IReadOnlyDictionary<int, int> sheetmap
        , IReadOnlyDictionary<int, int> fieldMap) {

            var info = entity.ExpressionInfo();
            const DomainModels.ExpressionPart expression = 
                DomainModels.ExpressionPart.Query
                | DomainModels.ExpressionPart.Condition
                | DomainModels.ExpressionPart.Where
                | DomainModels.ExpressionPart.Having;

            SqlAbstractSyntaxTree.DecompressExpression(info, expression);
            var package = entity.AstPackage();
            // Unlike the query formula, Condition is not part of this filter list.
            var filter = new List<dynamic> { package.Where, package.Having };
            filter.AddRange(entity.Relations.Select(e => e.AstPackage().Condition));
            filter.AddRange(entity.Columns.Select(e => e.AstPackage().Expression));

            _expressionTreeConvertor.Convert(sheetmap, fieldMap, null, filter);
            _expressionTreeConvertor.Convert(sheetmap, fieldMap, datasheets, new object[]{package.Query});
            SqlAbstractSyntaxTree.CompressExpression(info, expression);

            try {
                var inputs = JsonConvert.DeserializeObject<Dictionary<int, List<int>>>(entity.InputParam);
                var mappings = new Dictionary<int, List<int>>();
                // Sheet keys go through sheetmap and field ids through fieldMap, and unmapped
                // entries of either are dropped. {3:[7,8]} with sheetmap {3→10} and fieldMap
                // {7→21} becomes {10:[21]}. Two old sheets that map to one new id leave only the
                // later list.
                foreach(var x in inputs) {
                    if (!sheetmap.TryGetValue(x.Key, out int sid)) continue;
                    mappings[sid] = x.Value.Where(e => fieldMap.ContainsKey(e)).Select(e => fieldMap[e]).ToList();
                }
                // A JSON "null" input yields a null dictionary, so the loop throws and the catch
                // resets InputParam to "{}".
                entity.InputParam = JsonConvert.SerializeObject(mappings, Formatting.None);
            } catch(Exception ex) {
                _logger.LogWarning(ex, $"Parse formula input param as Dictionary<int,List<int>> failed, value=[{entity.InputParam}]");
                entity.InputParam = "{}";
            }
            entity.ReferenceFields = ConvertMappingIdString(entity.ReferenceFields, fieldMap, true, false);
        }

        /// <summary>
        /// The spec filter is stored as compressed XML binary. It is decompressed, and its Where,
        /// Having and Fragment trees are converted without datasheets before it is compressed back
        /// into the entity.
        /// </summary>
        void ConvertFieldSpecEntity(DomainModels.TemplateFieldSpecEntity entity
        , IList<DomainModels.DataSheetEntity> datasheets
        , IReadOnlyDictionary<int, int> sheetmap
        , IReadOnlyDictionary<int, int> fieldmap) {

            var expressions = _expressionTreeConvertor.Serializer.DecompressFromXmlBinary<DomainModels.SqlExpressions>(entity.SpecAstFilter);
            _expressionTreeConvertor.Convert(sheetmap, fieldmap, null, new object[]{ expressions.Where, expressions.Having, expressions.Fragment });
            entity.SpecAstFilter = _expressionTreeConvertor.Serializer.CompressToXmlBinary(expressions);
            entity.InputFields = ConvertMappingIdString(entity.InputFields, fieldmap, false, true);
            entity.ReferenceFields = ConvertMappingIdString(entity.ReferenceFields, fieldmap, true, false);
        }
        #endregion
    }
}
