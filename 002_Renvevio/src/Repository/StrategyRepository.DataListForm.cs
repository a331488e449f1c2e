/*
 * Builds a list-and-form view of the master sheet that a strategy action targets. It first
 * assembles a column header for the client and picks the row id, filler and fill-date fields plus
 * any preview fields. It then filters rows so that each strategy node's destination field equals
 * the value of its source column in the request parameters. The generated SQL is run into a
 * DataTable, converted through the field map, and returned as a dynamic object with data and
 * header members.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    partial class StrategyRepository : RepositoryBase, IStrategyRepository
    {
        /// <summary>
        /// 根据策略节点，列表、表单模式，构造查询语句和查询条件
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<object> GetStrategyDataListFormAsync(StrategyChartSourceEntity entity, LinkFormRequest request)
        {
            var generator = _sqlGeneratorFactory.Service.CreateExtQueryGenerator();

            // First throws if the request holds no master sheet owned by the action's template.
            var destMaster = request.DataSheets.First(e => e.Owner == entity.Action.TemplateId && e.Type == (int)DataSheetType.Master);

            var header = new List<object>();
            // The first three header entries describe the fixed rid, userName and fillDate columns
            // that every row carries; only the id column is hidden.
            header.Add(new
            {
                hide = true,
                baseType = 3,
                dataType = 302,
                name = "ID",
                column = "rid"
            });
            header.Add(new
            {
                hide = false,
                baseType = 1,
                dataType = 101,
                name = "填报人",
                column = "userName"
            });
            header.Add(new
            {
                hide = false,
                baseType = 4,
                dataType = 407,
                name = "填报时间",
                column = "fillDate"
            });

            // 策略附带节点数据
            var destFields = destMaster.Children.Where(e => e.NormalizedId == (int)DefinedColumn.Id || e.NormalizedId == (int)DefinedColumn.FillUid || e.NormalizedId == (int)DefinedColumn.FiilDate).ToList();
            // Preview fields extend both the header and the selected fields in the order of the
            // master sheet's children, not the order of PreviewFields; header columns for them are
            // named "f_" plus the field id.
            if (entity.Action.PreviewFields != null && entity.Action.PreviewFields.Any())
            {
                foreach (var item in destMaster.Children.Where(e => entity.Action.PreviewFields.Contains(e.Id)))
                {
                    header.Add(new
                    {
                        hide = false,
                        baseType = (int)item.BaseType,
                        dataType = item.DataType,
                        name = item.Name,
                        column = "f_" + item.Id.ToString()
                    });

                    destFields.Add(item);
                }
            }

            var context = _sqlExpressionBuilder.SelectMasterRows(destMaster, destFields);

            var param = request.Param;

            // 策略描述并不表达缓存授权的查询参数名称，各资源自行约定
            var filter = new List<PredicateParam>();

            var parasmterMap = new Dictionary<int, RelationalTypeMapping>();

            // A node is skipped silently when its source column, destination field or request
            // value is missing, so if no node matches, the filter list stays empty.
            foreach (var node in entity.Action.Nodes)
            {
                // 策略节点，关联源表格至授权列
                var column = entity.Columns.FirstOrDefault(e => e.Id == node.FromField);
                if (column == null) continue;

                // 策略节点，关联目标表格至查询条件字段
                var field = destMaster.Children.FirstOrDefault(e => e.Id == node.DestField);
                if (field == null) continue;

                // 策略节点源表格列属性链接至请求体
                var value = param.SelectToken(string.Format("$.{0}", column.Id));
                // The value is read by JSON path from the request parameters; for a column id of
                // 12 the path is "$.12".
                if (value == null) continue;

                // Several nodes may target one field; each node adds its own equality filter, typed
                // by the field (the builder's mapping for its base type).
                filter.Add(new PredicateParam(column.Id.ToString(), PredicateOperation.Equal, value.Value<string>(), field.Id));
            }

            var predicates = _sqlExpressionBuilder.BuildPredicate(context, destMaster, filter, parasmterMap);
            var predicate = _sqlExpressionBuilder.BuildLogicPredicate(predicates, true);

            // The predicate is applied to the select expression before the command is generated,
            // so the SQL carries the filter.
            context.SelectExpression.ApplyPredicate(predicate);

            var command = generator.GetCommand(context.SelectExpression);
            // Values gathered in the context while the predicates were built are bound here as
            // command parameters.
            var parameterObject = DbContextProvider.CreateParameterObject(context.ParameterValues);

            var dataTable = new DataTable();

            using (var reader = await command.ExecuteReaderAsync(parameterObject))
            {
                // Load reads the whole result inside the using block, so the reader is disposed
                // only after the table is filled.
                dataTable.Load(reader.DbDataReader);
            }

            // The converter gets the projection expressions in select order and a lookup of master
            // fields by id; ToDictionary throws if two children share an id.
            var converter = CreateDataConverter(context.SelectExpression.Projection.Select(e => e.Expression).ToList(), destMaster.Children.ToDictionary(e => e.Id, e => e));

            object data = converter.Convert(dataTable);

            dynamic result = new ExpandoObject();

            // A null conversion result becomes an empty array, so the client always receives a
            // data array.
            if (data == null)
            {
                result.data = Array.Empty<object>();
            }
            else
            {
                result.data = data;
            }

            result.header = header;

            return result;
        }
    }
}
