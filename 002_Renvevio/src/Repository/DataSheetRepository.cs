using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Z.EntityFramework.Plus;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Renvevio.Repository
{
    public class DataSheetRepository : RepositoryBase, Interfaces.IDataSheetRepository
    {
        public DataSheetRepository(ILogger<DataSheetRepository> logger, IDbContextProvider provider) : base(logger, provider)
        {

        }

        /// <summary>
        ///// 根据ID查询数据表,含字段
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<DataSheetEntity> GetDataSheetById(int id)
        {
            DataSheetEntity entity = await EntityQuery<DataSheetEntity>(false).Where(e => e.Id == id).AsNoTracking().FirstOrDefaultAsync();
            if (entity != null)
            {
                entity.Children = await EntityQuery<DataFieldEntity>(false).Where(e => e.Owner == entity.Id).Select(e => new DataFieldEntity()
                {
                    Id = e.Id,
                    Name = e.Name,
                }).ToListAsync();
            }
            return entity;
        }


        /// <summary>
        /// 检查数据表是否被引用
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task<string> CheckSheetReference(DataSheetEntity entity)
        {
            var methods = new Func<DataSheetEntity, Task<string>>[]
            {
                CheckReferenceInComboSpecification,
                CheckReferenceInTreeSpecification,
                CheckReferenceInListSpecification,
                CheckReferenceInAlert,
                CheckReferenceInWorkflow,
                CheckReferenceInTemplate,
                CheckReferenceInQueryFormula,
                CheckReferenceInWriteFormula,
                CheckReferenceInControlConstraint,
                CheckReferenceInDataView,
                CheckReferenceInDataViewUnion,
            };

            var text = String.Empty;

            foreach (var method in methods)
            {
                text = await method(entity);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    break;
                }
            }

            return text;
        }


        /// <summary>
        /// 删除 DataSheetEntity  中的临时模板记录
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        /// <remarks>原来Tweb用2个表实现，现在用1个表实现</remarks>
        public async Task DeleteFakeTemplate(DataSheetEntity entity)
        {
            if (entity.Children?.Any() == true)
            {
                //移除字段
                RemoveRange(entity.Children);
            }

            if (entity.Owner > 0)
            {
                //移除临时的tableEntity
                Remove(new TemplateEntity() { Id = entity.Owner });
            }
            //移除             
            Remove(entity);
            //输出调试
            _logger.LogInformation($"remove 1 entity {typeof(DataSheetEntity)} ,identity =  {entity.Id}");

            await Task.CompletedTask;
        }

        /// <summary>
        /// 执行数据表修改
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task UpdateDataSheet(DataSheetEntity entity)
        {
            await CurrentContext.Set<DataSheetEntity>().AsNoTracking().Where(t => t.Id == entity.Id).UpdateAsync(t => new DataSheetEntity()
            {
                TableName = entity.TableName,
            });
        }

        #region 含Data视图区红

        /// <summary>
        /// 查询下拉规格
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private async Task<string> CheckReferenceInComboSpecification(DataSheetEntity sheet)
        {
            var a = await CurrentContext.Set<DataSpecComboEntity>().AsNoTracking().Where(e => e.TableId == sheet.Id).Select(e => new DataSpecComboEntity()
            {
                Id = e.Id,
                Name = e.Name,
            }).AsNoTracking().FirstOrDefaultAsync();

            return a != null ? $"下拉规范[{a.Name}]中引用了[{sheet.Name}]" : string.Empty;


        }

        /// <summary>
        /// 查询树规范
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private async Task<string> CheckReferenceInTreeSpecification(DataSheetEntity sheet)
        {
            var a = await EntityQuery<DataSpecTreeEntity>(false).Where(e => CurrentContext.Set<DataSpecTreeSourceEntity>().Any(s => s.Owner == e.Id && s.TableId == sheet.Id)).Select(e => new DataSpecTreeEntity()
            {
                Id = e.Id,
                Name = e.Name,
            }).AsNoTracking().FirstOrDefaultAsync();

            return a != null ? $"树规范[{a.Name}]中引用了[{sheet.Name}]" : string.Empty;
        }


        /// <summary>
        /// 查询List视图
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private async Task<string> CheckReferenceInListSpecification(DataSheetEntity sheet)
        {
            var a = await EntityQuery<DataSpecListEntity>(false).Where(e => CurrentContext.Set<DataSpecListSourceEntity>().Any(s => s.Owner == e.Id && s.TableId == sheet.Id)).Select(e => new DataSpecListEntity()
            {
                Id = e.Id,
                Name = e.Name,
            }).AsNoTracking().FirstOrDefaultAsync();

            return a != null ? $"列表视图[{a.Name}]中引用了[{sheet.Name}]" : string.Empty;
        }

        /// <summary>
        /// 查询预警
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private async Task<string> CheckReferenceInAlert(DataSheetEntity sheet)
        {
            var a = await EntityQuery<WarningEntity>(false).Where(e => CurrentContext.Set<WarningSourceEntity>().Any(s => s.Owner == e.Id && s.TableId == sheet.Id)).Select(e => new WarningEntity()
            {
                Id = e.Id,
                Name = e.Name,
            }).AsNoTracking().FirstOrDefaultAsync();

            return a != null ? $"预警规范[{a.Name}]中引用了[{sheet.Name}]" : string.Empty;
        }

        /// <summary>
        /// 查询工作流
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private async Task<string> CheckReferenceInWorkflow(DataSheetEntity sheet)
        {
            #region 过滤出工作流

            var owner = await EntityQuery<WorkFlowDirectionEntity>(false).Where(e => e.Condition.Contains(string.Format("[{0}]", sheet.Name))).Select(e => e.Owner).FirstOrDefaultAsync();

            if (owner == 0 && sheet.Children?.Any() == true)
            {
                var activity = await EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.TemplateId == sheet.Owner).Select(e => new WorkFlowActivityEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    OperAreaId = e.OperAreaId,
                    ViewAreaId = e.ViewAreaId,
                    NoteAreaId = e.NoteAreaId,
                }).ToListAsync();

                var ids = new HashSet<int>(sheet.Children.Select(e => e.Id));

                foreach (var val in activity)
                {
                    var ground = string.Join(',', new string[] { val.OperAreaId, val.ViewAreaId, val.NoteAreaId }).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => int.TryParse(e, out var temp) ? temp : 0);
                    if (ids.Intersect(ground).Any())
                    {
                        // 满足转移条件
                        owner = val.Owner;
                        break;
                    }
                }
            }

            var workflow = owner == 0 ? null : await EntityQuery<WorkFlowEntity>(false).Where(e => e.Id == owner).Select(e => new WorkFlowEntity()
            {
                Id = e.Id,
                Name = e.Name,
            }).AsNoTracking().FirstOrDefaultAsync();

            #endregion

            return workflow != null ? $"工作流[{workflow.Name}]中引用了[{sheet.Name}]" : string.Empty;
        }

        /// <summary>
        /// 模板中是否引用
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private async Task<string> CheckReferenceInTemplate(DataSheetEntity sheet)
        {
            var template = await CurrentContext.Set<TemplateEntity>().AsNoTracking().Where(e => e.LockFilter.Contains($"[{sheet.Name}]")).Select(e => new TemplateEntity()
            {
                Name = e.Name,
            }).AsNoTracking().FirstOrDefaultAsync();

            return template != null ? $"模板[{template.Name}]中引用了[{sheet.Name}]" : string.Empty;
        }

        /// <summary>
        /// 检查是否被查询公式引用
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private async Task<string> CheckReferenceInQueryFormula(DataSheetEntity sheet)
        {
            // Formulas of the sheet's own template go with it; the others count when one of their
            // sources is this sheet.
            var q = await EntityQuery<QueryFormulaEntity>(false)
                .Where(e => e.Owner != sheet.Owner)
                .Where(e => CurrentContext.Set<QueryFormulaSourceEntity>().Any(s => s.Owner == e.Id && s.TableId == sheet.Id))
                .Select(e => new QueryFormulaEntity() { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();

            return q != null ? $"查询公式[{q.Name}]中引用了[{sheet.Name}]" : string.Empty;
        }

        /// <summary>
        /// 检查是否被逻辑公式引用
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private async Task<string> CheckReferenceInWriteFormula(DataSheetEntity sheet)
        {
            var q = await EntityQuery<WriteFormulaEntity>(false)
                .Where(e => e.Owner != sheet.Owner)
                .Where(e => CurrentContext.Set<WriteFormulaSourceEntity>().Any(s => s.Owner == e.Id && s.TableId == sheet.Id))
                .Select(e => new WriteFormulaEntity() { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();

            return q != null ? $"逻辑公式[{q.Name}]中引用了[{sheet.Name}]" : string.Empty;
        }

        /// <summary>
        /// 是否被控制约束引用
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private async Task<string> CheckReferenceInControlConstraint(DataSheetEntity sheet)
        {
            // ReferenceFields lists the referenced column ids between commas, e.g. "0,12,40,0".
            var fields = await CurrentContext.Set<DataFieldEntity>().AsNoTracking().Where(e => e.Owner == sheet.Id).Select(e => e.Id).ToListAsync();
            if (!fields.Any())
                return string.Empty;

            var controls = await EntityQuery<ControlEntity>(false)
                .Where(e => e.Owner != sheet.Owner && e.ReferenceFields != null)
                .Select(e => new ControlEntity() { Id = e.Id, Name = e.Name, ReferenceFields = e.ReferenceFields }).ToListAsync();
            var q = controls.FirstOrDefault(e => fields.Any(f => ("," + e.ReferenceFields + ",").Contains("," + f + ",")));

            return q != null ? $"数据事件[{q.Name}]中引用了[{sheet.Name}]" : string.Empty;
        }

        /// <summary>
        /// 检查是否被数据视图引用
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private async Task<string> CheckReferenceInDataView(DataSheetEntity sheet)
        {
            #region 过滤出数据视图

            var owner = await CurrentContext.Set<ViewSourceEntity>().AsNoTracking().Where(e => e.TableId == sheet.Id).Select(e => e.Owner).FirstOrDefaultAsync();

            if (owner == 0)
                owner = await CurrentContext.Set<ViewFieldEntity>().AsNoTracking().Where(e => e.Expression.Contains($"[{sheet.Name}]")).Select(e => e.Owner).FirstOrDefaultAsync();

            if (owner == 0)
                owner = await CurrentContext.Set<ViewSourceRelationEntity>().AsNoTracking().Where(e => (e.LeftTableId == sheet.Id || e.RightTableId == sheet.Id) || e.Condition.Contains($"[{sheet.Name}]")).Select(e => e.Owner).FirstOrDefaultAsync();

            IQueryable<ViewEntity> query = CurrentContext.Set<ViewEntity>().AsNoTracking();

            if (owner != 0)
            {
                query = query.Where(e => e.Id == owner);
            }
            else
            {
                query = query.Where(e => e.Filter.Contains($"[{sheet.Name}]"));
            }


            var entity = await query.Select(e => new ViewEntity() { Id = e.Id, NativeName = e.NativeName }).AsNoTracking().FirstOrDefaultAsync();

            #endregion


            return entity != null ? $"视图[{entity.NativeName}]中引用了[{sheet.Name}]" : string.Empty;
        }

        /// <summary>
        /// 检查是否被数据视图引用
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private async Task<string> CheckReferenceInDataViewUnion(DataSheetEntity sheet)
        {
            #region 过滤出数据视图

            var owner = await CurrentContext.Set<ViewCombineSourceEntity>().AsNoTracking().Where(e => e.TableId == sheet.Id || e.Filter.Contains($"[{sheet.Name}]")).Select(e => e.Owner).FirstOrDefaultAsync();

            if (owner == 0)
                owner = await CurrentContext.Set<ViewCombineFillEntity>().AsNoTracking().Where(e => e.Expression.Contains($"[{sheet.Name}]")).Select(e => e.Owner).FirstOrDefaultAsync();

            ViewCombineEntity entity = null;

            if (owner != 0)
            {
                entity = await CurrentContext.Set<ViewCombineEntity>().AsNoTracking().Where(e => e.Id == owner).Select(e => new ViewCombineEntity() { Id = e.Id, Name = e.Name }).AsNoTracking().FirstOrDefaultAsync();
            }

            #endregion


            return entity != null ? $"视图[{entity.Name}]中引用了[{sheet.Name}]" : string.Empty;
        }

        #endregion
    }
}
