/*
 * Keeps the permissions linked to a workflow in step with a given list, and reads the opinion and
 * result columns of one head record of a workflow activity's form. The permission sync loads the
 * current links and compares them both ways with the wanted ones. It removes the stale links and
 * adds the new ones with ids from a generator. The opinion read finds the template's head sheet
 * and maps the activity's comma-separated field ids to columns. It then builds and runs a
 * parameterised SELECT and loads the result into a DataTable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Renvevio.Resources;

namespace Renvevio.Repository
{
    internal partial class WorkFlowRepository : RepositoryBase, IWorkFlowRepository
    {
        /// <summary>
        /// 将对应角色的权限赋予流程
        /// </summary>
        /// <param name="list"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task GrabPermissionAsync(IList<IdNameUnitResource> list, int id)
        {
            // Duplicate ids collapse to one and null ids are dropped on the next line. So an empty
            // or all-null list yields no wanted permissions, and each loaded link of the workflow
            // is removed below.
            var roleIdList = list.Select(e => e.Id).Distinct().ToList();
            var entities = roleIdList.Where(e => e.HasValue).Select(e => new WorkFlowPermissionEntity { WorkFlowId = id, PermissionId = e.Value }).ToList();
            // Current links are loaded through an inner join with the permission table. A link
            // whose permission row is absent is therefore not loaded, and it is neither kept nor
            // removed here.
            var workflowPermissions = await this.EntityQuery<WorkFlowPermissionEntity>(true).Join(this.EntityQuery<PermissionEntity>(true), c => c.PermissionId, p => p.Id, (c, p) => new { c, p })
                .Where(e => e.c.WorkFlowId == id)
                .Select(e => new WorkFlowPermissionEntity()
                {
                    Id = e.c.Id,
                    WorkFlowId = e.c.WorkFlowId,
                    RoleId = e.p.RoleId ?? 0,
                    DeptId = e.p.DeptId ?? 0,
                    PermissionId = e.c.PermissionId
                }).ToListAsync();
            var addList = new List<int>();
            var removeList = new List<int>();
            // The two set differences decide the change. For example, wanted {3,5} and current
            // {5,7} give add {3} and remove {7}, and 5 is left as it is.
            addList.AddRange(entities.Select(e => e.PermissionId).ToList().Except(workflowPermissions.Select(e => e.PermissionId).ToList()));
            removeList.AddRange(workflowPermissions.Select(e => e.PermissionId).ToList().Except(entities.Select(e => e.PermissionId).ToList()));
            if (removeList.Any())
                this.RemoveRange(workflowPermissions.Where(e => removeList.Contains(e.PermissionId)));
            if (addList.Any())
            {
                // The generator is sized to the number of new rows. Each added entity takes the
                // next id as the projection is enumerated.
                var generator = CreateGenerator<WorkFlowPermissionEntity>(addList.Count);
                await this.AddRangeAsync(entities.Where(e => addList.Contains(e.PermissionId)).Select(e =>
                {
                    e.Id = generator.Next();
                    return e;
                }));
            }
        }

        /// <summary>
        /// 根据意见获取表单内容
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="recordId">表单头记录的ID</param>
        /// <returns></returns>
        public async Task<DataTable> GetForOpinionFieldAsync(WorkFlowActivityEntity entity, int recordId)
        {
            #region 根据业务所属和模版查表单
            // 查询表单模版中关联的表单
            /*
             * 生成的SQL语句，参考下面语句 
             * SELECT 
             * [e].[Id], [e].[Owner], [e].[Type], [e].[TableName], [e].[Name] 
             * FROM [DATASHEET] AS [e]
             * WHERE ([e].[Owner] = @ownerWorkFlowTemplateId) 
             * AND ([e].[Type] = @typeWorkFlowTemplate)
             */

            var sheetEntities =
                await this.GetTemplateSheetAndFields(e => e.Owner == entity.TemplateId && e.Type == (byte)TemplateType.WorkFlowTemplate,
                    e => new DataSheetEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Type = e.Type,
                        TableName = e.TableName,
                        Name = e.Name
                    }, e => new DataFieldEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        BaseType = e.BaseType,
                        FieldLength = e.FieldLength,
                        Scale = e.Scale,
                        Column = e.Column,
                        Name = e.Name
                    }, false);
            #endregion
            #region "表单模版"关联查表头相关字段
            /* 
             * --生成的SQL语句，参考下面语句
             * SELECT [f].[Column],[a].[Id] FROM [form_tsk] AS [f]
             * WHERE [f].[Id] =12462
             * GO
             */
            var opinionList = new List<int>();
            //审批意见
            if (!string.IsNullOrEmpty(entity.OpinionId))
                opinionList.AddRange(entity.OpinionId.Split(',').Select(e => string.IsNullOrEmpty(e) ? 0 : int.Parse(e)));
            //补齐
            if (opinionList.Count < 2)
                opinionList.AddRange(Enumerable.Repeat(0, 2 - opinionList.Count));
            // Only the head sheet is searched, because recordId is the id of a head record. A
            // template with no head sheet has no such record, so the table comes back empty.
            var sheet = sheetEntities.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);
            if (sheet == null) return new DataTable();
            // opinionList holds the field ids parsed from OpinionId, padded with zeros to at least
            // two entries. Its first entry picks the opinion column and its last the result
            // column. For example, "15," gives [15,0], so the opinion is field 15 and the result
            // is NULL; "15,22,30" uses 15 and 30 and ignores 22. An id that matches none of the
            // head sheet's fields also yields NULL.
            var opinionField = sheet?.Children.FirstOrDefault(e => e.Id == opinionList.First());
            var resultField = sheet?.Children.FirstOrDefault(e => e.Id == opinionList.Last());
            // These services quote identifiers, build the raw command and generate the parameter
            // name used in the filter.
            var commandBuilderFactory = DbContextProvider.RuntimeSqlGenerationHelper;
            var relationalCommandBuilderFactory = DbContextProvider.Context.GetService<IRelationalCommandBuilderFactory>();
            var nameGeneratorFactory = DbContextProvider.GetService<INameGeneratorFactory>();
            var objectNameGenerator = nameGeneratorFactory.CreateObjectNameGenerator();
            var paramNameGenerator = nameGeneratorFactory.CreateParameterNameGenerator();
            var builder = relationalCommandBuilderFactory.Create();
            var paramName = paramNameGenerator.GenerateNext();

            // Both branches append something, so the row always has two columns, opinion first and
            // result second. A missing field becomes a NULL column instead of shifting the shape.
            builder.Append("SELECT ");
            if (opinionField != null)
                builder.Append(commandBuilderFactory.DelimitIdentifier(opinionField.Column));
            else
                builder.Append(" NULL");
            builder.Append(',');
            if (resultField != null)
                builder.Append(commandBuilderFactory.DelimitIdentifier(resultField.Column));
            else
                builder.Append(" NULL");
            builder.Append(" FROM ");
            builder.Append(commandBuilderFactory.DelimitIdentifier(sheet.TableName));
            builder.Append(" WHERE ");
            // The filter is on the table's Id column, and recordId is matched through a parameter
            // rather than inserted as literal text.
            builder.Append(commandBuilderFactory.DelimitIdentifier(objectNameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id), sheet.TableName));
            builder.Append(" = ").Append(commandBuilderFactory.GenerateParameterName(paramName));
            builder.AddRawParameter(paramName, DbType.Int32,recordId);

            // The same value is also passed in a parameter-values dictionary keyed by the
            // generated name, and the command is executed with that object.
            var parameterValues = new Dictionary<string, object>
            {
                [paramName] = recordId
            };
            var command = builder.Build();
            var parameterObject = DbContextProvider.CreateParameterObject(parameterValues);
            var dataTable = new DataTable();
            // The reader is disposed once DataTable.Load has read all rows. If no record matches,
            // the table still gets the two columns but no rows.
            using (var dataReader = await command.ExecuteReaderAsync(parameterObject))
            {
                dataTable.Load(dataReader.DbDataReader);
            }
            return dataTable;
            #endregion
        }
    }
}
