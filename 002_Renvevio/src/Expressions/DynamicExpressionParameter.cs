/*
 * Carries one SQL parameter of a parsed expression: its invariant name, its kind, its AST node and
 * the table and column it refers to. When a command is built, the value looked up by name is asked
 * to add the DbParameter itself, so this class never creates parameter values.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
  public class DynamicExpressionParameter : IRelationalParameter
  {
    public DynamicExpressionParameter(string invariantName, ParameterType parameterType, object astNode,
      DataSheetEntity table, DataFieldEntity column)
    {
      InvariantName = invariantName;
      Type = parameterType;
      AstNode = astNode;
      Table = table;
      Column = column;
    }

    /// <summary>
    /// 参数的唯一名，用于标记SQL参数标识
    /// </summary>
    public virtual string InvariantName { get; }

    public ParameterType Type { get; }

    public object AstNode { get; }

    public DataSheetEntity Table { get; }

    public DataFieldEntity Column { get; }

    public void AddDbParameter(
      DbCommand command,
      object value)
    {
      // A value that is not an IParameterValueProvider is ignored and adds nothing, and the
      // provider's bool result is discarded.
      if (value is IParameterValueProvider provider)
      {
        provider.AddDbParameter(command, this);
      }
    }

    public virtual void AddDbParameter(
      DbCommand command,
      IReadOnlyDictionary<string, object> parameterValues)
    {
      Check.NotNull(command, nameof(command));
      Check.NotNull(parameterValues, nameof(parameterValues));

      // InvariantName is the lookup key; a missing key throws ArgumentOutOfRangeException carrying
      // that name.
      if (parameterValues.TryGetValue(InvariantName, out var value1))
      {
        AddDbParameter(command, value1);
      }
      else
      {
        throw new ArgumentOutOfRangeException(InvariantName);
      }
    }

    public override string ToString()
    {
      // Example: for name p1, table 5 and column 42 the text starts with "(p1," and ends with
      // ",5,42)"; a null table or column leaves its slot empty.
      return $"({InvariantName},{Type},{Table?.Id},{Column?.Id})";
    }
  }
}
