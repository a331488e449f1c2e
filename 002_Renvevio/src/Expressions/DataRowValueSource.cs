/*
 * Binds data-set column parameters from one JSON row held by the JsonValueSource base. Accept
 * takes DataSet parameters with a column whose Id is positive. AddDbParameter looks the column up
 * as a property of the row and hands the scalar to the base's BuildParameter, which fills the
 * command parameter.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;

namespace Renvevio.Expressions
{
  public class DataRowValueSource : JsonValueSource
  {
    public DataRowValueSource(JToken sourceToken) : base(sourceToken)
    {
    }

    public override int Priority => 3;

    public override bool Accept(IRelationalParameter parameter)
    {
      return parameter is DynamicExpressionParameter p &&
             p.Type == ParameterType.DataSet &&
             p.Column != null &&
             p.Column.Id > 0;
    }

    public override bool AddDbParameter(DbCommand command, IRelationalParameter parameter)
    {
      var p = (parameter as DynamicExpressionParameter).Column;
      var result = false;

      // A positive NormalizedId selects the property "r" followed by that number; otherwise the
      // raw column Id is the property name. For example, NormalizedId 3 gives "$.r3", while
      // NormalizedId 0 with Id 42 gives "$.42".
      var columnToken = p.NormalizedId > 0
        ? Source.SelectToken($"$.r{p.NormalizedId}")
        : Source.SelectToken($"$.{p.Id}");
      var isCoreRefField = p.NormalizedId >= 8;
      // Only a scalar JValue is bound; a missing property, an object or an array leaves the
      // command unchanged and returns false.
      if (columnToken is JValue token)
      {
        var commandParameter = command.CreateParameter();
        commandParameter.ParameterName = parameter.InvariantName;
        commandParameter.Direction = ParameterDirection.Input;
        if (BuildParameter(p.BaseType, token, commandParameter, isCoreRefField))
        {
          command.Parameters.Add(commandParameter);
          result = true;
        }
      }

      return result;
    }

    /// <summary>
    /// Uses the same property rule as AddDbParameter.
    /// </summary>
    public JToken GetToken(DataSheetEntity sheet, DataFieldEntity field)
    {
      return field.NormalizedId > 0
        ? Source.SelectToken($"$.r{field.NormalizedId}")
        : Source.SelectToken($"$.{field.Id}");
    }
  }
}
