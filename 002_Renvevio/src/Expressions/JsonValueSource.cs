/*
 * Serves as the base for parameter value sources that read their values from a JSON token. The
 * default members decline every parameter: Accept returns false, and the other two report that
 * nothing was handled, so a subclass must override them to take part. BuildParameter is the shared
 * helper that subclasses use to bind one JSON token onto a DbParameter. It picks the DbType and
 * value from a field-type code and reports whether the token's JSON type fits that code.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Zennemex.Renvevio.Sql.Visitor;
using Renvevio.DomainModels;
using Microsoft.EntityFrameworkCore.Storage;
namespace Renvevio.Expressions
{
    /// <summary>
    /// Parameter value source that provides parameter values from json
    /// </summary>
    public abstract class JsonValueSource : Renvevio.Interfaces.IParameterValueSource
    {
        public JsonValueSource(JToken token)
        {
            Check.NotNull(token, nameof(token));
            Source = token;
        }

        /// <summary>
        /// Source is set once in the constructor and has no setter, so a source reads the same
        /// token for its whole life.
        /// </summary>
        protected JToken Source { get; }

        /// <summary>
        /// Priority 0 puts a source after any source with a positive priority, because
        /// ParameterValueProvider keeps its list in descending priority order.
        /// </summary>
        public virtual int Priority => 0;
        /// <summary>
        /// Returning false makes ParameterValueProvider skip this source before it calls either
        /// method below, unless a subclass overrides this method.
        /// </summary>
        public virtual bool Accept(IRelationalParameter parameter)
        {
            return false;
        }

        public virtual bool AddDbParameter(DbCommand command, IRelationalParameter parameter)
        {
            return false;
        }

        /// <summary>
        /// A null Name is the signal that ParameterValueProvider.GetDbParameter treats as not
        /// handled, so it moves on to the next accepted source.
        /// </summary>
        public virtual (string Name, Type Type, object Value) GetDbParameter(IRelationalParameter parameter)
        {

            return (null, null, null);

        }



        /// <summary>
        /// Casts fieldType to DataFieldType and sets the parameter's DbType and Value to match. A
        /// value is bound only when the token's JSON type matches the field, or when the token is
        /// JSON null and nullable is true, in which case DBNull.Value is bound. Otherwise it
        /// returns false and leaves DbType and Value untouched. Example: Integer with token 42
        /// gives DbType.Int32 and value 42, while Integer with a string token returns false.
        /// </summary>
        protected bool BuildParameter(int fieldType, JToken token, DbParameter parameter, bool nullable=false)
        {
            var result = true;
            switch ((DataFieldType)fieldType)
            {
                case DataFieldType.Text:
                    if (token.Type == JTokenType.String || (nullable && token.Type == JTokenType.Null))
                    {
                        parameter.DbType = DbType.String;
                        if (token.Type != JTokenType.Null)
                        {
                            parameter.Value = token.Value<string>();
                        }
                        else
                        {
                            parameter.Value = DBNull.Value;
                        }

                    }
                    else
                    {
                        result = false;
                    }

                    break;
                case DataFieldType.Integer:
                    if (token.Type == JTokenType.Integer || (nullable && token.Type == JTokenType.Null))
                    {
                        parameter.DbType = DbType.Int32;
                        if (token.Type != JTokenType.Null)
                        {
                            parameter.Value = token.Value<int>();
                        }
                        else
                        {
                            parameter.Value = DBNull.Value;
                        }

                    }
                    else
                    {
                        result = false;
                    }
                    break;
                case DataFieldType.Numeric:
                    // Numeric accepts both JSON integer and float tokens, reads the value as a
                    // double and sets DbType.Decimal, so 3 and 3.5 both bind.
                    if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float || (nullable && token.Type == JTokenType.Null))
                    {
                        parameter.DbType = DbType.Decimal;
                        if (token.Type !=  JTokenType.Null)
                        {
                            parameter.Value = token.Value<double>();
                        }
                        else
                        {
                            parameter.Value = DBNull.Value;
                        }

                    }
                    else
                    {
                        result = false;
                    }

                    break;
                case DataFieldType.Datetime:
                    // Only tokens whose type is Date pass, so whether a date written as text is
                    // accepted depends on how the token was parsed.
                    if (token.Type == JTokenType.Date || (nullable && token.Type == JTokenType.Null))
                    {
                        parameter.DbType = DbType.DateTime;
                        if (token.Type != JTokenType.Null)
                        {
                            parameter.Value =token.Value<DateTime>();
                        }
                        else
                        {
                            parameter.Value = DBNull.Value;
                        }

                    }
                    else
                    {
                        result = false;
                    }
                    break;
                // Memo and Json share this branch. It checks neither the token type nor the
                // nullable flag, never sets result to false, and so always reports success.
                case DataFieldType.Memo:
                case DataFieldType.Json:
                    parameter.DbType = DbType.String;

                    parameter.Value = token.Value<string>();
                 
                    break;
                case DataFieldType.Boolean:
                    if (token.Type == JTokenType.Boolean || (nullable &&  token.Type == JTokenType.Null))
                    {
                        parameter.DbType = DbType.Boolean;
                        // A nullable Bool given JSON null binds as DBNull, like every
                        // other type here.
                        parameter.Value = token.Type != JTokenType.Null ? (object)token.Value<bool>() : DBNull.Value;
                      
                    }
                    else
                    {
                        result = false;
                    }

                    break;
                // Any code not matched above, including values outside the enum, returns false and
                // leaves the parameter unchanged.
                default:
                    result = false;
                    break;
            }

            return result;
        }



    }
}
