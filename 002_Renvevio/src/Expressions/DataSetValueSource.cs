/*
 * Builds database command parameters from a JSON source for dynamic expression parameters that
 * point at a data set column or a controller. Accept filters parameters by type and ids, and
 * AddDbParameter reads the first row's value along a JSON path and passes it with a base type to
 * BuildParameter, adding the parameter only when that succeeds.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;

namespace Renvevio.Expressions
{
  public class DataSetValueSource : JsonValueSource
  {
    public DataSetValueSource(JToken sourceToken) : base(sourceToken)
    {
    }

    public override int Priority => 3;

    public override bool Accept(IRelationalParameter parameter)
    {
      // Controller parameters pass without table or column checks, because && binds tighter than
      // ||.
      return parameter is DynamicExpressionParameter p &&
             (p.Type == ParameterType.DataSet &&
              p.Table != null &&
              p.Table.Id > 0 &&
              p.Column != null &&
              p.Column.Id > 0 ||
              p.Type == ParameterType.Controller);
    }

    public override bool AddDbParameter(DbCommand command, IRelationalParameter parameter)
    {
      var p = parameter as DynamicExpressionParameter;
      var result = false;
      var isCoreRefField = false;
      JValue columnToken = null;
      var baseType = 0;
      if (p.Type == ParameterType.Controller)
      {
        baseType = (int) DataFieldType.Integer;
        // The value is the id of the first element under any top-level property, read as an
        // integer.
        columnToken = Source.SelectTokens("$.*[0].id").FirstOrDefault() as JValue;
      }
      else if (p.Type == ParameterType.DataSet)
      {
        DataSheetEntity table = p.Table;
        DataFieldEntity column = p.Column;
        baseType = column.BaseType;
        // For table 5 with NormalizedId 3 the path is $.5[0].r3; otherwise it uses the column Id.
        var columnToken1 = column.NormalizedId > 0
          ? Source.SelectToken($"$.{table.Id}[0].r{column.NormalizedId}")
          : Source.SelectToken($"$.{table.Id}[0].{column.Id}");
        isCoreRefField = column.NormalizedId >= 8;
        // A missing or non-scalar token leaves columnToken null, so no parameter is added.
        columnToken = columnToken1 as JValue;
      }

      if (columnToken != null)
      {
        var commandParameter = command.CreateParameter();
        commandParameter.ParameterName = parameter.InvariantName;
        commandParameter.Direction = ParameterDirection.Input;
        if (BuildParameter(baseType, columnToken, commandParameter, isCoreRefField))
        {
          command.Parameters.Add(commandParameter);
          result = true;
        }
      }

      return result;
    }
  }
}
