/*
 * Turns parsed SQL fragments into SQL text. Accept admits the four fragment kinds that Translate
 * has cases for. Translate renders each one through the context's generation helper, its table
 * model and its function mapping.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.Interfaces;
using Renvevio.DomainModels;
using Zennemex.Renvevio.Sql.Ast;
using System.Linq;

namespace Renvevio.Services
{
    public class ExpressionWebTranslator : IExpressionFragmentTranslator
    {        
        public ExpressionWebTranslator()
        {
        }
        /// <summary>
        /// Any fragment rejected here would make Translate fall through every case and return null.
        /// </summary>
        public bool Accept(SqlFragment fragment, ExpressionContext a)
        {
            return (fragment is SystemVariable) || (fragment is ColumnReferenceExpression) || (fragment is TableReferenceExpression) || (fragment is FunctionCall);
        }

        public string Translate(SqlFragment fragment, ExpressionContext context)
        {
            string sqlString = null;
            ISqlGenerationHelper helper = context.InputSqlGenerationHelper;
            switch (fragment)
            {
                // A system variable with Id 7 becomes the helper's parameter name for "s7".
                case SystemVariable s:
                    { sqlString = helper.GenerateParameterName("s" + s.Id); break; }
                case ColumnReferenceExpression cr:
                    {
                        // A table or column missing from the model leaves column null. The lifted
                        // comparison below is then false, so the column is written as an
                        // identifier.
                        var table = context.Model.FirstOrDefault(e => e.Id == cr.TableId);
                        var column = table?.Children.FirstOrDefault(e => e.Id == cr.ColumnId);
                        // Only a positive NormalizedId binds the column as a parameter; for
                        // example, 12 gives the parameter name for "r12". Zero, a negative value
                        // or no match falls back to a delimited identifier built from the column
                        // and table ids.
                        if (column?.NormalizedId > 0)
                        {
                            sqlString = helper.GenerateParameterName("r" + column.NormalizedId);
                        }
                        else
                        {
                            sqlString = helper.DelimitIdentifier(cr.ColumnId.ToString(), cr.TableId.ToString());
                        }
                        break;
                    }
                case TableReferenceExpression t: { sqlString = helper.DelimitIdentifier(t.TableId.ToString()); break; }
                // Yields null when the mapping returns no function for the id.
                case FunctionCall f: { sqlString = context.FunctionMapping.GetFunction(f.FunctionId)?.Name; break; }
            }

            return sqlString;
        }

    }
}
