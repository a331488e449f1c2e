using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Metadata;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    internal partial class StrategyRepository : RepositoryBase, IStrategyRepository
    {
        public async Task CreateAsync(CategoryEntity entity)
        {
            var last = await EntityQuery<CategoryEntity>()
                .Where(e => e.ParentId == entity.ParentId
                        && e.Type == 3)
                .OrderByDescending(e => e.Seq)
                .FirstOrDefaultAsync();
            // Sequence numbers continue from the highest sibling under the same parent. The first
            // child gets 1, and a parent whose last child has Seq 4 gives 5.
            entity.Seq = (last?.Seq ?? 0) + 1;

            var generator = CreateGenerator<CategoryEntity>();
            // The id must exist before the path is built, because the path ends in this entry's
            // own id.
            entity.Id = await generator.NextAsync();

            // A negative ParentId marks a top-level entry, whose path is just its own id.
            if (entity.ParentId < 0)
            {
                entity.FullPath = $"/{entity.Id}";
            }
            else
            {
                var parent = await EntityQuery<CategoryEntity>()
                    .Where(e => e.Id == entity.ParentId && e.Type == 3)
                    .Select(e => new CategoryEntity { Id = e.Id, FullPath = e.FullPath })
                    .FirstOrDefaultAsync();
                // The parent's path is extended with this id, so a parent "2/7" gives "2/7/15". A
                // missing parent makes this throw.
                entity.FullPath = $"{parent.FullPath}/{entity.Id}";
            }
            // Leading and trailing slashes are stripped, so "/15" is stored as "15" and paths
            // never start with "/".
            entity.FullPath = entity.FullPath.Trim(' ', '/');

            Add(entity);
        }

#if FOREIGN_DATA_LAYER // written against another entity model (TargetReportEntity, StrategyEntity.Template,
        // StrategyLinkEntity.DataTableChart, SchemaRelationType); no interface member, no caller.
        // GetStrategyEntityAsync (StrategyRepository.EntitiesAndDataLists.cs) loads a strategy in this model.
        public async Task<StrategyEntity> GetStrategyAsync(System.Linq.Expressions.Expression<Func<StrategyEntity, bool>> predicate)
        {
            var entity = await EntityQuery<StrategyEntity>().Where(predicate).FirstOrDefaultAsync();

            // Chart ids scope every child query below. If the predicate matched nothing, entity is
            // null and this line throws.
            var chartIds = await EntityQuery<StrategyChartEntity>().Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync();

            var chartItems = await EntityQuery<StrategyChartEntity>().Where(e => e.Owner == entity.Id).ToListAsync();
            var sourceItems = await EntityQuery<StrategyChartSourceEntity>().Where(e => chartIds.Contains(e.Owner)).ToListAsync();
            var columnItems = await EntityQuery<StrategyChartSourceFieldEntity>().Where(e => chartIds.Contains((int)e.Owner)).ToListAsync();
            var tableItems = await EntityQuery<StrategyChartSourceTableEntity>().Where(e => chartIds.Contains(e.Owner)).ToListAsync();
            var relationItems = await EntityQuery<StrategyChartSourceRelationEntity>().Where(e => chartIds.Contains(e.Owner)).ToListAsync();
            var sortOrderItems = await EntityQuery<StrategyChartSourceSortOrderEntity>().Where(e => chartIds.Contains(e.Owner)).ToListAsync();
            var dataSpecItems = await EntityQuery<StrategyDataSpecEntity>().Where(e => chartIds.Contains(e.Owner)).ToListAsync();

            var linkIds = await EntityQuery<StrategyLinkEntity>().Where(e => chartIds.Contains(e.DataTableChart)).Select(e=>e.Id).ToListAsync();

            var linkItems = await EntityQuery<StrategyLinkEntity>().Where(e => linkIds.Contains(e.Id)).ToListAsync();
            var targetItems = await EntityQuery<StrategyLinkTargetEntity>().Where(e => linkIds.Contains(e.Owner)).ToListAsync();
            var targetIds = targetItems.Select(e => e.Id).ToList();
            var targetNodeItems = await EntityQuery<StrategyLinkTargetNodeEntity>().Where(e => targetIds.Contains(e.Owner)).ToListAsync();

            // These are the sources of chart-source type. Their fields, tables, relations and
            // hyperlinks are loaded as a second set of lists.
            var dataListIds = await EntityQuery<StrategyChartSourceEntity>().Where(e => chartIds.Contains(e.Owner) && e.Type == (int)SchemaRelationType.CHART_SOURCE)
                .Select(e=>e.Id)
                .ToListAsync();

            var dataListSourceItems = await EntityQuery<StrategyChartSourceEntity>().Where(e => dataListIds.Contains(e.Id)).ToListAsync();
            var dataListSourceColumnItems = await EntityQuery<StrategyChartSourceFieldEntity>().Where(e => dataListIds.Contains((int)e.Owner)).ToListAsync();
            var dataListSourceTableItems = await EntityQuery<StrategyChartSourceTableEntity>().Where(e => dataListIds.Contains(e.Owner)).ToListAsync();
            var dataListSourceRelationItems = await EntityQuery<StrategyChartSourceRelationEntity>().Where(e => dataListIds.Contains(e.Owner)).ToListAsync();

            var hyperLinkIds = await EntityQuery<TemplateHyperLinkEntity>().Where(e => dataListIds.Contains(e.Owner)).Select(e => e.Id).ToListAsync();

            var hyperLinkItems = await EntityQuery<TemplateHyperLinkEntity>().Where(e => hyperLinkIds.Contains(e.Id)).ToListAsync();
            var hyperLinkNodeItems = await EntityQuery<TemplateHyperLinkNodeEntity>().Where(e => hyperLinkIds.Contains(e.Owner)).ToListAsync();

            var templateIds = hyperLinkNodeItems
                .Where(e => e.Destination is TargetReportEntity)
                .Select(e => ((TargetReportEntity)e.Destination).TemplateId)
                .ToList();

            var root = JObject.Parse(entity.Template);
            var templates = root["report_templates"].AsJEnumerable();

            // Hyperlink nodes store a template's noid, while data sheets are keyed by template id.
            // Each matched noid is swapped for its id. For example, a node with noid 12 and id 40
            // turns the entry 12 into 40.
            foreach(var node in templates)
            {
                int templateId = node["id"].ToObject<int>();
                int noid = node["noid"].ToObject<int>();
                if (templateIds.Contains(noid))
                {
                    // Remove drops only the first occurrence, so a noid referenced by two nodes
                    // keeps one copy of the noid alongside the added id.
                    templateIds.Remove(noid);
                    templateIds.Add(templateId);
                }                
            }

            var sheetItems = await EntityQuery<DataSheetEntity>().Where(e => templateIds.Contains(e.Owner)).ToListAsync();

            // These are fields that hyperlink nodes point at directly. They are left out of the
            // per-sheet field load below.
            var nodeDestIds = hyperLinkNodeItems.Select(e => e.Destination)
                .OfType<TargetReportDataFieldEntity>()
                .Select(e => e.FieldId)
                .ToList();

            foreach (var sheet in sheetItems)
            {
                // This runs one query per sheet, so the cost grows with the number of sheets.
                var dataFieldItems = await EntityQuery<DataFieldEntity>().Where(e => e.Owner == sheet.Id && !nodeDestIds.Contains(e.Id)).ToListAsync();
                await LazyLoadAsync(dataFieldItems);
            }

            // The decoding runs only after every list has been fetched. The entity lists are
            // loaded into the context first.
            await LazyLoadAsync(chartItems);
            await LazyLoadAsync(sourceItems);
            await LazyLoadAsync(columnItems);
            await LazyLoadAsync(tableItems);
            await LazyLoadAsync(relationItems);
            await LazyLoadAsync(sortOrderItems);
            await LazyLoadAsync(dataSpecItems);

            await LazyLoadAsync(linkItems);
            await LazyLoadAsync(targetItems);
            await LazyLoadAsync(targetNodeItems);

            await LazyLoadAsync(dataListSourceItems);
            await LazyLoadAsync(dataListSourceColumnItems);
            await LazyLoadAsync(dataListSourceTableItems);
            await LazyLoadAsync(dataListSourceRelationItems);

            await LazyLoadAsync(hyperLinkItems);
            await LazyLoadAsync(hyperLinkNodeItems);

            await LazyLoadAsync(sheetItems);

            return entity;
        }
#endif

        #region StrategyScope
        public async Task<IList<StrategyPermissionGroup>> GetPermissions(int id)
        {
            var roles = await EntityQuery<DomainModels.RoleEntity>().AsNoTracking().ToListAsync();
            // Roles with id 3 or below are left out of the permission groups.
            var list = roles.Where(e=>e.Id>3)
                .Select(e => new StrategyPermissionGroup { RoleId = e.Id, RoleName = e.Name, Items = new List<StrategyPermissionEntity>() })
                .ToList();

            var deptIds = await EntityQuery<DomainModels.StrategyPermissionEntity>().Where(e => e.StrategyId == id).Select(e => e.DeptId).Distinct().ToListAsync();
            foreach (var deptId in deptIds)
            {
                // Each role group gets one entry per department, in department order. The entry is
                // null when that role has no row for the department. SingleOrDefault throws if a
                // role has two rows in one department.
                var permissions = await EntityQuery<DomainModels.StrategyPermissionEntity>().Where(e => e.StrategyId == id && e.DeptId == deptId).ToListAsync();
                foreach(var group in list)
                {
                    group.Items.Add(permissions.Where(e => e.RoleId == group.RoleId && e.DeptId == deptId).SingleOrDefault());
                }
            }

            return list;
        }

        public async Task UpdatePermissionsAsync(int id, IList<StrategyPermissionGroup> list)
        {
            var roles = list.Select(e => e.RoleId).ToList();
            var currentPermission = await EntityQuery<StrategyPermissionEntity>().Where(e => e.StrategyId == id).ToListAsync();

            // Roles present in storage but absent from the incoming list have all their rows
            // deleted for this strategy.
            var removeList = currentPermission.Where(s => !roles.Contains(s.RoleId))
                .Select(e => e.RoleId)                
                .ToList();

            // Roles new to this strategy have their incoming items added as given, with no
            // diffing.
            var addList = roles.Where(s => !currentPermission.Select(e => e.RoleId).Contains(s)).ToList();

            await EntityQuery<StrategyPermissionEntity>().Where(e => e.StrategyId == id && removeList.Contains(e.RoleId)).ForEachAsync(e => Remove(e));

            foreach (var group in list)
            {
                if (addList.Contains(group.RoleId))
                {
                    Add(group.Items.ToArray());
                }
                else
                {
                    var deptIds = currentPermission.Where(e => e.RoleId == group.RoleId).Select(e => e.DeptId).Distinct().ToList();
                    foreach (var deptId in deptIds)
                    {
                        var currentIds = currentPermission.Where(e => e.RoleId == group.RoleId && e.DeptId == deptId)
                            .Select(e => e.PermissionId)
                            .ToList();

                        // Rows whose PermissionId no longer appears in the group are deleted. New
                        // PermissionIds are added.
                        var removeItems = currentPermission.Where(e => e.RoleId == group.RoleId && e.DeptId == deptId && !group.Items.Where(f => f.DeptId == deptId).Select(f => f.PermissionId).Contains(e.PermissionId)).ToList();
                        RemoveRange(removeItems.ToArray());

                        var addItems = group.Items.Where(e => e.DeptId == deptId && !currentIds.Contains(e.PermissionId)).ToList();
                        Add(addItems.ToArray());
                    }
                }
            }
        }

        public async Task CreatePermissionsAsync(int id, IList<StrategyPermissionEntity> list)
        {
            var generator = CreateGenerator<StrategyPermissionEntity>(1);
            // Ids are assigned on the caller's own entity instances, so the passed objects are
            // changed in place.
            var permissions = list.Select(e =>
                {
                    e.Id= generator.Next();
                    return e;
                }
            ).ToList();

            Add(permissions.ToArray());
        }
        #endregion

        private async Task LazyLoadAsync(StrategyChartSourceEntity entity, int part = 0xf)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var elasped = sw.ElapsedMilliseconds;

            if ((part & 0x01) > 0 && entity.AstQuery != null)
            {
                var packages = entity.AstPackage();

                var ast = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<StatementList>(entity.AstQuery);
                // Only the first statement of the decoded list is kept. An empty or null list
                // leaves Query null.
                packages.Query = ast?.Statements.FirstOrDefault();

                // The elapsed base is taken once at the start, so each logged timecost is
                // cumulative. If the query took 30ms and the filter 20ms, the filter line reports
                // 50ms.
                var timecost = sw.ElapsedMilliseconds - elasped;
                _logger.LogInformation($"Decompress query object finished, timecost=[{timecost}ms]");
            }

            if ((part & 0x02) > 0 && entity.AstFilter != null)
            {
                var filter = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(entity.AstFilter);
                entity.AstPackage().Where = filter.Where;
                entity.AstPackage().Having = filter.Having;

                var timecost = sw.ElapsedMilliseconds - elasped;
                _logger.LogInformation($"Decompress filter object finished, timecost=[{timecost}ms]");

            }

            if ((part & 0x04) > 0 && entity.Columns != null)
            {
                var columnEntities = entity.Columns.Where(e => e.AstExpression != null);
                foreach (var e in columnEntities)
                {
                    var column = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(e.AstExpression);
                    e.AstPackage().Expression = column.Fragment;
                }

                var timecost = sw.ElapsedMilliseconds - elasped;
                _logger.LogInformation($"Decompress columns object finished, timecost=[{timecost}ms]");
            }

            if ((part & 0x08) > 0 && entity.Relations != null)
            {
                var relationsEntities = entity.Relations.Where(e => e.AstCondition != null);
                foreach (var e in relationsEntities)
                {
                    var relationCondition = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(e.AstCondition);
                    e.AstPackage().Condition = relationCondition.Where;
                }

                var timecost = sw.ElapsedMilliseconds - elasped;
                _logger.LogInformation($"Decompress relation object finished, timecost=[{timecost}ms]");
            }

            // This only satisfies the async signature; all decoding above runs synchronously.
            await Task.CompletedTask;
        }
    }
}
