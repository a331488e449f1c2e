/*
 * Translates a column reference into its text in the generated SQL by delegating to the expression
 * context's GetOrAddVariableBinding.
 */
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
  /// <summary>
  /// 表达式列翻译器
  /// 完成表达式内部列和列值的翻译，在DataFieldResolveProvider的组合模式中完成
  /// 映射最终的结果到相应的数据库列上
  /// 1. 列说明模板符的字面值替换 {{表名.列名}}
  /// 2. 列值的参数化绑定 {列名}
  /// </summary>
  public class ExpressionColumnTranslator : IExpressionFragmentTranslator
  {
    public ExpressionColumnTranslator()
    {
    }

    public bool Accept(SqlFragment fragment, ExpressionContext context)
    {
      return fragment is ColumnReferenceExpression;
    }

    public string Translate(SqlFragment fragment, ExpressionContext context)
    {
      string result = null;
      if (fragment is ColumnReferenceExpression p)
      {
        result = context.GetOrAddVariableBinding(p);
      }

      // Null when the fragment is not a column reference.
      return result;
    }
  }
}
