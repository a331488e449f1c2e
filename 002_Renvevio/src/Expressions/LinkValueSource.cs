/*
 * Supplies values for field parameters whose table and column both have negative ids, reading them
 * from a JSON object keyed by table name. AddDbParameter finds the array element whose name equals
 * the column name, takes its "v" value and its integer "t" field-type code, and builds a typed
 * input DbParameter. It uses its own BuildParameter, which skips the base helper's JSON type
 * check. Priority 3 places it ahead of lower-priority sources in ParameterValueProvider.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.Common;
using Renvevio.DomainModels;
using Zennemex.Renvevio.Sql.Visitor;
using Zennemex.Renvevio;

namespace Renvevio.Expressions
{
    public class LinkValueSource : JsonValueSource
    {
     
        public LinkValueSource(JToken token) : base(token)
        {
        
        }

        public override int Priority => 3;

        public override bool Accept(IRelationalParameter parameter)
        {
            // Only a Field parameter with both a negative table id and a negative column id
            // passes; a non-negative id on either leaves it to other sources.
            return parameter is DynamicExpressionParameter p && p.Type == ParameterType.Field && p.Table != null && p.Table.Id<0 && p.Column!=null && p.Column.Id < 0;
        }

        public override bool AddDbParameter(DbCommand command, IRelationalParameter parameter)
        {
            // The cast relies on Accept having passed; for any other parameter type p is null and
            // the next line throws.
            var p = parameter as DynamicExpressionParameter;
            var table = p.Table;
            var column = p.Column;
            bool added = false;
            // 用json数据替换参数
            var token =Source.SelectToken("$."+table.TableName + "[?(@.name == '" + column.Name + "')]");
            
            // For table Orders and column Qty the path is "$.Orders[?(@.name == 'Qty')]", which
            // selects the element of the Orders array whose name is Qty. With no match, token is
            // null and nothing is added.
            var value = token?.SelectToken("v") as JValue;
            if (value != null)
            {
                // "t" must be a JSON integer; a missing or non-integer type code leaves the
                // parameter unadded.
                var type = token.SelectToken("t") as JValue;
                if (type != null && type.Type == JTokenType.Integer)
                {
                    // 加到数据参数列表中
                    var dbParameter = command.CreateParameter();
                    dbParameter.ParameterName = parameter.InvariantName;
                    dbParameter.Direction = ParameterDirection.Input;
                    // This call binds to the class's own three-argument BuildParameter, not the
                    // base helper with its optional nullable argument.
                    if (BuildParameter(type.Value<int>(), value, dbParameter))
                    {
                        command.Parameters.Add(dbParameter);
                        added = true;
                    }
                }
            }

         
            return added;
        }

        /// <summary>
        /// Converts without checking the JSON type, so a value that can't be converted, such as
        /// "abc" for Integer, throws from Value&lt;T&gt; instead of returning false. Unknown type
        /// codes return false.
        /// </summary>
        private bool BuildParameter(int fieldType, JToken token, DbParameter parameter)
        {
            var result = true;
            switch ((DataFieldType)fieldType)
            {
                case DataFieldType.Text:
                    parameter.DbType = DbType.String;
                    parameter.Value = token.Value<string>();
                    break;
                case DataFieldType.Integer:
                    parameter.DbType = DbType.Int32;
                    parameter.Value = token.Value<int>();
                    break;
                case DataFieldType.Numeric:
                    parameter.DbType = DbType.Decimal;
                    parameter.Value = token.Value<double>();
                    break;
                case DataFieldType.Datetime:
                    parameter.DbType = DbType.DateTime;
                    parameter.Value = token.Value<DateTime>();
                    break;
                case DataFieldType.Memo:
                case DataFieldType.Json:
                    parameter.DbType = DbType.String;
                    parameter.Value = token.Value<string>();
                    break;
                case DataFieldType.Boolean:
                    parameter.DbType = DbType.Boolean;
                    parameter.Value = token.Value<bool>();
                    break;
                default:
                    result = false;
                    break;
            }

            return result;
        }


       

    }
}
