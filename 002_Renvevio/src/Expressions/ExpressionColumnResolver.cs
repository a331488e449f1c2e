/*
 * Fills in TableId and ColumnId on column references that still have ColumnId 0. It looks up a
 * two-part table.column name in the context's model of sheets and their fields.
 */
using System.Linq;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
  /// <summary>
  /// 为表达式中的列和列值查找相应的系统字段定义的ID
  /// [数据表名].[列名] 并且 IsMultiPartIdentifier && Identifiers.Count == 2
  /// </summary>
  public class ExpressionColumnResolver : IExpressionFragmentResolver
  {
    public ExpressionColumnResolver()
    {
    }

    public bool Accept(SqlFragment fragment)
    {
      // ColumnId 0 marks a reference that is not yet resolved, so references that already carry an
      // Id are skipped.
      return fragment is ColumnReferenceExpression p && p.ColumnId == 0;
    }

    public bool Resolve(SqlFragment fragment, ExpressionContext context)
    {
      var sheets = context.Model;
      if (sheets == null || !sheets.Any())
      {
        return false;
      }

      // 解析为两部分，[表].[列]，必须直接指定数据表名称，需要加载该数据表定义和字段定义
      var columnFragment = (ColumnReferenceExpression) fragment;
      var names = columnFragment.MultiPartIdentifier.Identifiers;
      // A name that is not exactly two unquoted parts is left unresolved but still returns true,
      // so it does not count as a failure.
      if (names.Count != 2 || names.Any(e => e.QuoteType != QuoteType.NotQuoted))
      {
        return true;
      }

      var table = names[0].Value;
      var field = names[1].Value;
      // Logical names are tried first, taking the first sheet and field whose Name matches
      // exactly, with case counting.
      var dataSheet = sheets.FirstOrDefault(e => e.Name == table);
      var dataField = dataSheet?.Children?.FirstOrDefault(e => e.Name == field);
      if (dataSheet != null && dataField != null)
      {
        columnFragment.TableId = dataSheet.Id;
        columnFragment.ColumnId = dataField.Id;
        return true;
      }

      // Physical names are tried only if that fails; for example, Orders.Amount matches a sheet
      // with TableName "Orders" that holds a field whose Column is "Amount".
      dataSheet = sheets.FirstOrDefault(e => e.TableName == table);
      dataField = dataSheet?.Children?.FirstOrDefault(e => e.Column == field);
      if (dataSheet != null && dataField != null)
      {
        columnFragment.TableId = dataSheet.Id;
        columnFragment.ColumnId = dataField.Id;
        return true;
      }

      // False only when neither name pair matches.
      return false;
    }
  }
}
