/*
 * Checks a JSON record payload against JSON schemas that are built at run time from sheet and
 * field metadata, using Newtonsoft.Json.Schema. ValidateJson picks a path by mode. Both paths
 * first check the top-level shape with ValidateJsonDataSet, then validate every row of each sheet
 * array with ValidateJsonDataTable. In modification, Field sheets also have their "_add" rows
 * checked in creation mode and their "_del" rows checked by ValidateDelArray. Every check returns
 * 0 on success or -1 on failure and logs only the first schema error. FixFloatZeroInFirstTableRow
 * runs on its own and rewrites values in place in the first row of DataTable and Cross sheets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class DataSchemaService : IDataSchemaService
    {
        private readonly ILogger _logger;

        public DataSchemaService(ILogger<DataSchemaService> logger)
        {
            _logger = logger;
        }

        public int ValidateJson(IList<DataSheetEntity> sheets, JObject jObject, ValidateMode mode)
        {
            // Only Creation and Modification set this; any other mode throws before the return, so
            // the -1 is never returned from here.
            var iRet = -1;
            switch (mode)
            {
                case ValidateMode.Creation:
                    iRet = ValidateJsonInCreate(sheets, jObject);
                    break;
                case ValidateMode.Modification:
                    iRet = ValidateJosnInModify(sheets, jObject);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, @"Validate mode not support now!");
            }

            return iRet;
        }

        public void FixFloatZeroInFirstTableRow(IList<DataSheetEntity> sheets, JObject jObject)
        {
            // 表格只允许读取第一行数据 对于整数类型1.0 后台读1而前台要求1
            // 导致的问题时前台字符串化为"1.0"导致后台报错 Cannot convert 1.0 to Int32
            // 因为后台只有第一行有用 所以将第一行数据中小数为0的去除小数点即可
            foreach (var sheet in sheets.Where(e => e.Type == (int) DataSheetType.DataTable || e.Type == (int) DataSheetType.Cross))
            {
                var sheetId = sheet.Id;
                // The path selects element 0 of the array stored under the sheet id. If that
                // property is missing, is not an array, or its first element is not an object, the
                // "as JObject" casts below give null.
                var jToken = jObject.SelectToken($"$.{sheetId}[0]");
                var jToken1 = jObject.SelectToken($"$.{sheetId}_add[0]");
                var jRow0 = jToken as JObject; // 初始的数据
                var jRowAdd0 = jToken1 as JObject; // 新增的数据
                // A sheet is skipped only when neither the full row set nor the "_add" set has an
                // object at index 0.
                if (jRow0 == null && jRowAdd0 == null) continue;
                // Fields with Scale null or 0 are validated as integers, so their whole floats are
                // the ones rewritten here.
                foreach (var field in sheet.Children.Where(e => e.BaseType == (int) DataFieldType.Numeric
                                                                && (e.Scale == null || e.Scale < 1)))
                {
                    // Row objects key their values by the field id as a string, the same key
                    // ValidateJsonDataTable declares in its schema.
                    var key = field.Id.ToString();
                    // Null-conditional access lets a sheet that has only "_add" data still have
                    // that row fixed.
                    var jProp = jRow0?.Property(key);
                    if (jProp != null && jProp.Value.Type == JTokenType.Float)
                    {
                        // Only tokens whose JSON type is Float are touched, so integer tokens and
                        // strings in the same field are left alone.
                        jProp.Value = new JValue(jProp.Value.Value<decimal>()); // 覆盖原值
                    }

                    // The same rewrite is applied to the first added row, so both row sets are
                    // handled in the same way.
                    jProp = jRowAdd0?.Property(field.Id.ToString());
                    if (jProp != null && jProp.Value.Type == JTokenType.Float)
                        jProp.Value = new JValue(jProp.Value.Value<decimal>()); // 覆盖原值
                }
            }
        }

        /// <summary>
        /// 验证数据
        /// </summary>
        private int ValidateJsonInCreate(IList<DataSheetEntity> sheets, JObject jObject)
        {
            // 验证数据
            if (ValidateJsonDataSet(sheets, jObject, ValidateMode.Creation) != 0)
            {
                // The top-level check must run first. It guarantees that every sheet-id property
                // that is present is an array, which makes the (JArray) casts below valid.
                _logger.LogError("Validate record table schema failed.");
                return -1;
            }

            foreach (var sheet in sheets)
            {
                // 验证表数据类型 含表头数据 数据表数量 及 类型
                // 验证表头数据
                // 验证数据表数据
                // 判断主表是否有数据 主必须有数据 其他数据表没数据可忽略
                var jToken = jObject[$"{sheet.Id}"];
                if (jToken == null)
                {
                    // A missing array is an error only for DataTable sheets. Field and Cross
                    // sheets with no data are skipped.
                    if (sheet.Type != (int) DataSheetType.DataTable)
                        continue;
                    _logger.LogError($"Validate data error, token is null or non array type.[sheet={sheet.Id}],[name={sheet.TableName}]");
                    return -1;
                }
                // 第一表格为主表 后台只提取数据表第1行数据
                var jArray = (JArray) jToken;
                if (jArray.Count < 1) // 无数据也算验证成功 因为存库程度还会添加一次至少有一条有效数据
                {
                    // 搜索原来固定的一行的主数据表 对应没有数据的问题
                    _logger.LogWarning("Validate data warning, empty data array");
                    continue;
                }

                // Creation mode is applied to every sheet type, so the rows of a Cross sheet must
                // also carry non-negative integer "row" and "col" values.
                if (ValidateJsonDataTable(sheet.Children, jArray, ValidateMode.Creation, sheet.Type) != 0)
                {
                    _logger.LogError($"Validate record data schema failed. [sheet={sheet.Id}],[name={sheet.TableName}]");
                    return -1;
                }
            }

            return 0;
        }

        private int ValidateJosnInModify(IList<DataSheetEntity> sheets, JObject jObject)
        {
            // 验证数据
            if (ValidateJsonDataSet(sheets, jObject, ValidateMode.Modification) != 0)
            {
                _logger.LogError("Validate record table schema failed.");
                return -1;
            }

            // Any non-zero result returns at once, so iRet is always 0 when a new sheet iteration
            // starts. Sheet types other than DataTable and Field reach the check below with iRet
            // still 0, so their rows are not validated in this mode.
            var iRet = 0;
            foreach (var sheet in sheets)
            {
                var jToken = jObject[$"{sheet.Id}"];
                if (jToken == null)
                {
                    if (sheet.Type != (int) DataSheetType.DataTable)
                        continue;
                    _logger.LogError($"Validate data error, token is null or non array type.[sheet={sheet.Id}],[name={sheet.TableName}]");
                    return -1;
                }
                var jArray = (JArray) jToken;
                var lField = sheet.Children;
                if (sheet.Type == (int) DataSheetType.DataTable)
                {
                    if (jArray.Count < 1)
                        continue;
                    // Modification mode requires each DataTable row to have an integer "id" of at
                    // least 1.
                    iRet = ValidateJsonDataTable(lField, jArray, ValidateMode.Modification, sheet.Type); // 编辑状态的数据验证 
                }
                else if (sheet.Type == (int) DataSheetType.Field) // 修改数据包含 原始索引 新增 删除
                {
                    if (jArray.Count > 0)
                        iRet = ValidateJsonDataTable(lField, jArray, ValidateMode.Modification, sheet.Type); // 编辑状态的数据验证 
                    // "_add" is checked only if the existing rows passed. An empty main array
                    // leaves iRet at 0, so the added rows are still checked.
                    if (iRet == 0) // 验证新增
                    {
                        var jTokenAdd = jObject[$"{sheet.Id}_add"];
                        // For Field sheets in modification, the top-level schema declared "_add"
                        // and "_del" as arrays, so these casts succeed whenever the token exists.
                        if (jTokenAdd != null && ((JArray) jTokenAdd).Count > 0)
                        {
                            // New rows are checked as in creation mode, so they do not need the
                            // "index" property that edited rows must carry.
                            iRet = ValidateJsonDataTable(lField, (JArray) jTokenAdd,
                                ValidateMode.Creation, sheet.Type); // 新增状态的数据验证
                        }
                    }

                    if (iRet == 0) // 验证删除
                    {
                        var jTokenDel = jObject[$"{sheet.Id}_del"];
                        if (jTokenDel != null && ((JArray) jTokenDel).Count > 0)
                        {
                            // min 0 means each deleted item must be an object with an integer
                            // "index" of 0 or more.
                            iRet = ValidateDelArray(jTokenDel, min: 0);
                        }
                    }
                }

                if (iRet == 0) continue;
                _logger.LogError($"Validate record data schema failed. [sheet={sheet.Id}],[name={sheet.TableName}]");
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// 验证表格数据格式
        /// </summary>
        /// <param name="sheets">数据表信息</param>
        /// <param name="jToken">字符串</param>
        /// <param name="mode">创建类型</param>
        private int ValidateJsonDataSet(IList<DataSheetEntity> sheets, JToken jToken, ValidateMode mode)
        {
            // The schema uses single-quoted JSON, which JSchema.Parse accepts. For a DataTable
            // sheet 5 and a Field sheet 7 in modification, the result is
            // {'type':'object','properties':{'5':{'type':'array'},'7':{'type':'array'},'7_add':{'type':'array'},'7_del':{'type':'array'}},'required':['5']}.
            var strBuilder = new StringBuilder("{'type':'object','properties':{", 64);
            foreach (var sheet in sheets)
            {
                // 数组类型 表0 表1 1存储各个字段数据 2存储交叉查询行值 3行交叉查询值 默认返回3种数据
                strBuilder.Append($"'{sheet.Id}':{{'type':'array'}},");

                // 修改除了返回全量数据外还提交需要删除或修改的数据
                if (mode != ValidateMode.Modification || sheet.Type != (int) DataSheetType.Field) continue;
                strBuilder.Append($"'{sheet.Id}_add':{{'type':'array'}},");
                strBuilder.Append($"'{sheet.Id}_del':{{'type':'array'}},");
            }

            // Removes the comma left after the last property entry before the properties object is
            // closed.
            strBuilder.Remove(strBuilder.Length - 1, 1);
            strBuilder.Append('}');

            // Only the first DataTable sheet is marked required. A payload without it fails here,
            // and its other properties only have to be arrays when present.
            var firstTable = sheets.FirstOrDefault(s => s.Type == (int) DataSheetType.DataTable);
            if (firstTable != null)
                strBuilder.Append($",'required':['{firstTable.Id}']");
            strBuilder.Append('}');
            _logger.LogDebug($"Validate table schema :{strBuilder}");
            var schema = JSchema.Parse(strBuilder.ToString());
            // Properties not named in the schema are allowed, because the schema does not restrict
            // additional properties.
            var iRet = jToken.IsValid(schema, out IList<ValidationError> errorMessage);
            if (!iRet)
            {
                _logger.LogInformation($"Validate table error. [1th message={errorMessage.First().Message}]");
                return -1;
            }
            return 0;
        }

        private int ValidateJsonDataTable(
            IList<DataFieldEntity> fields,
            JArray jArray,
            ValidateMode mode,
            int sheetType)
        {
            // The schema built here is applied to one row object at a time. It uses a boolean
            // "required" on each property instead of a required-name list.
            var strBuilder = new StringBuilder("{'type':'object','properties':{", 256);
            switch (mode)
            {
                case ValidateMode.Creation:
                    // 创建时有行和列坐标
                    if (sheetType == (int) DataSheetType.Cross)
                    {
                        // In creation mode only Cross sheets get fixed positional properties.
                        // DataTable and Field rows are checked on their field values alone.
                        strBuilder.Append("'row':{'type':'integer','minimum':0,'required':true},");
                        strBuilder.Append("'col':{'type':'integer','minimum':0,'required':true},");
                    }

                    break;
                case ValidateMode.Modification:
                    switch ((DataSheetType) sheetType)
                    {
                        case DataSheetType.DataTable:
                            strBuilder.Append("'id':{'type':'integer','minimum':1,'required':true},");    // 底表数据至少为1 因为第0行用于插入空行 问题1
                            break;
                        case DataSheetType.Field:
                            strBuilder.Append("'index':{'type':'integer','minimum':0,'required':true},");// 字段表
                            break;
                        case DataSheetType.Cross: // 交叉表有索引行列
                            strBuilder.Append("'index':{'type':'integer','minimum':0,'required':true},");
                            strBuilder.Append("'row':{'type':'integer','minimum':0,'required':true},");
                            strBuilder.Append("'col':{'type':'integer','minimum':0,'required':true},");
                            break;
                    }

                    break;
            }

            foreach (var field in fields)
            {
                // A primary key counts as required even when Required is not true. Optional fields
                // also accept JSON null.
                var required = field.Required == true || field.PrimaryKey;
                // A null or negative FieldLength becomes 0. For example, a text field with no
                // length and id 12 gets 'maxLength':0, so it accepts only an empty string, or null
                // when optional.
                var length = Math.Max(0, field.FieldLength ?? 0);
                // A base type not listed here adds no property, so values for that field are not
                // checked.
                switch (field.BaseType) // 非null即为required
                {
                    case (int) DataFieldType.Text:
                        strBuilder.Append(!required // 后台处理 不能为空则判null 以空代入
                            ? $"'{field.Id}':{{'type':['string','null'],'maxLength':{length}}},"
                            : $"'{field.Id}':{{'type':'string','maxLength':{length},'required':true}},");
                        break;
                    case (int) DataFieldType.Numeric:
                        // A Scale of null or 0 makes the field an integer. For example, Scale 2
                        // gives 'number', which accepts 1.25.
                        if (field.Scale == null || field.Scale < 1)
                        {
                            strBuilder.Append(!required
                                ? $"'{field.Id}':{{'type':['integer','null']}},"
                                : $"'{field.Id}':{{'type':'integer','required':true}},");
                            break;
                        }
                        strBuilder.Append(!required
                            ? $"'{field.Id}':{{'type':['number','null']}},"
                            : $"'{field.Id}':{{'type':'number','required':true}},");
                        break;
                    case (int) DataFieldType.Datetime:
                        // The "date-time" format is checked by the schema validator against the
                        // string value. Text, List and Progress fields are all checked as strings
                        // with the same maxLength.
                        strBuilder.Append(!required
                            ? $"'{field.Id}':{{'type':['string','null'],'format':'date-time'}},"
                            : $"'{field.Id}':{{'type':'string','format':'date-time','required':true}},");
                        break;
                    case (int) DataFieldType.List:
                        strBuilder.Append(!required
                            ? $"'{field.Id}':{{'type':['string','null'],'maxLength':{length}}},"
                            : $"'{field.Id}':{{'type':'string','maxLength':{length},'required':true}},");
                        break;
                    case (int) DataFieldType.Progress:
                        strBuilder.Append(!required
                            ? $"'{field.Id}':{{'type':['string','null'],'maxLength':{length}}},"
                            : $"'{field.Id}':{{'type':'string','maxLength':{length},'required':true}},");
                        break;
                }
            }

            // The trailing comma exists only if at least one property was added. A creation-mode
            // non-Cross sheet with no recognised fields yields {'type':'object','properties':{}}.
            if (strBuilder[strBuilder.Length - 1] == ',')
                strBuilder.Remove(strBuilder.Length - 1, 1);
            strBuilder.Append("}}");
            _logger.LogDebug($"Validate data Schema {strBuilder}");
            var schema = JSchema.Parse(strBuilder.ToString());
            // Rows are checked in order, and the first invalid row stops the loop, so later rows
            // are never checked.
            foreach (var jToken in jArray)
            {
                if (!jToken.IsValid(schema, out IList<ValidationError> errorMessage))
                {
                    _logger.LogInformation($"Valdiate data schema error. [1th message={errorMessage.First().Message}]");
                    return -1;
                }
            }

            return 0;
        }

        private int ValidateDelArray(JToken jToken, int? min = null, int? max = null)
        {
            // With min 0 the finished schema reads
            // {'type':'array','minItems':0,'items':{'type':'object','properties':{'index':{'type':'integer','minimum':0}},'required':['index']}}.
            var strBuilder = new StringBuilder("{'type':'array','minItems':0,'items':{'type':'object','properties':{'index':{'type':'integer'", 128);
            if (min != null)
            {
                strBuilder.Append($",'minimum':{min}");
            }

            if (max != null)
            {
                strBuilder.Append($",'maximum':{max}");
            }

            // The first two braces close "index" and "properties". The required list then applies
            // to each item, and the last two braces close "items" and the root.
            strBuilder.Append("}},'required':['index']}}");
            _logger.LogDebug($"Validate delete arry Schema {strBuilder}");
            var schema = JSchema.Parse(strBuilder.ToString());

            // Extra properties on each delete item are accepted. Only the presence and range of
            // "index" are enforced.
            var iRet = jToken.IsValid(schema, out IList<ValidationError> errorMessage);
            if (!iRet)
            {
                _logger.LogInformation($"Valdiate int array schema error. [1th message={errorMessage.First().Message}]");
                return -1;
            }

            return 0;
        }
    }
}
