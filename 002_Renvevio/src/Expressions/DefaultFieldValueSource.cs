/*
 * Supplies a fixed placeholder value for a column reference, chosen by the column's BaseType and
 * not taken from any data. Accept takes parameters whose AST node is a column reference with a
 * positive column Id. AddDbParameter adds one input parameter of the matching type, while
 * GetDbParameter offers no value at all.
 */
using System;
using System.Data;
using System.Data.Common;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
  /// <summary>
  /// 默认值处理
  /// 数据模型在关联另一个表时，允许设置为关联表的BaseType类型的默认值，例如：
  /// 模型中“工作流ID”的类型一般是字符型（DataFieldType.Text），但实际绑定数据库字段是ID（DataFieldType.Integer）
  /// </summary>
  public class DefaultFieldValueSource : IParameterValueSource
  {
    public DefaultFieldValueSource()
    {
    }

    /// <summary>
    /// The lowest of the values used by the sources in this folder, which otherwise use 2 and 3.
    /// </summary>
    public int Priority => 0;

    public bool Accept(IRelationalParameter parameter)
    {
      return parameter is DynamicExpressionParameter p &&
             p.AstNode is ColumnReferenceExpression &&
             p.Column != null &&
             p.Column.Id > 0;
    }

    public bool AddDbParameter(DbCommand command, IRelationalParameter parameter)
    {
      // Expects a parameter that Accept has taken, since the cast result is used without a null
      // check.
      var p = (parameter as DynamicExpressionParameter).Column;
      var commandParameter = command.CreateParameter();
      commandParameter.ParameterName = parameter.InvariantName;
      commandParameter.Direction = ParameterDirection.Input;
      var result = true;
      // Each known type gets an empty or zero value of its own kind: an empty string for Text, 0
      // for Integer, 0.0 for Numeric and false for Boolean.
      switch ((DataFieldType) p.BaseType)
      {
        case DataFieldType.Text:
          commandParameter.DbType = DbType.String;
          commandParameter.Value = string.Empty;
          break;
        case DataFieldType.Integer:
          commandParameter.DbType = DbType.Int32;
          commandParameter.Value = 0;
          break;
        case DataFieldType.Numeric:
          commandParameter.DbType = DbType.Double;
          commandParameter.Value = 0d;
          break;
        case DataFieldType.Datetime:
          commandParameter.DbType = DbType.DateTime;
          commandParameter.Value = new DateTime(1900, 1, 1);
          break;
        // Unknown and Identity are bound as empty strings, the same as Text.
        case DataFieldType.Unknown:
        case DataFieldType.Identity:
          commandParameter.DbType = DbType.String;
          commandParameter.Value = string.Empty;
          break;
        case DataFieldType.Boolean:
          commandParameter.DbType = DbType.Boolean;
          commandParameter.Value = false;
          break;
        // A BaseType outside the listed enum members adds nothing and returns false.
        default:
          result = false;
          break;
      }

      if (result)
      {
        command.Parameters.Add(commandParameter);
      }

      return result;
    }

    /// <summary>
    /// Always returns a tuple of three nulls, whatever the parameter.
    /// </summary>
    public (string Name, Type Type, object Value) GetDbParameter(IRelationalParameter parameter)
    {
      return (null, null, null);
    }
  }
}
