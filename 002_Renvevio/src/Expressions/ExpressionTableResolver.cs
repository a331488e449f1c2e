/*
 * Resolves a table name that is unquoted, has a single part and still has TableId 0 to the id of a
 * matching sheet in the context model, and writes that id back onto the node.
 */
using Zennemex.Renvevio.Sql.Ast;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    public class ExpressionTableResolver : IExpressionFragmentResolver
    {

        public bool Accept(SqlFragment fragment)
        {
            return fragment is TableReferenceExpression e && e.TableId == 0;
        }

        public bool Resolve(SqlFragment fragment, ExpressionContext context)
        {

            var e = (TableReferenceExpression)fragment;
            var identifiers = e.MultiPartIdentifier.Identifiers;

            // Multi-part or quoted names are reported as resolved and left unchanged.
            if (identifiers.Count != 1 || identifiers.First().QuoteType != QuoteType.NotQuoted)
            {
                return true;
            }

            // With no model there is nothing to match against, so the name counts as unresolved.
            if (context.Model == null || !context.Model.Any())
            {
                return false;
            }

            var table = identifiers[0].Value;
            // Sheet Name is tried before TableName, so a sheet named Orders wins over a different
            // sheet whose table is Orders. Both comparisons are case-sensitive string equality.
            var sheet = context.Model.FirstOrDefault(e => e.Name == table);

            if (sheet != null)
            {
                e.TableId = sheet.Id;
                return true;
            }

            sheet = context.Model.FirstOrDefault(e => e.TableName == table);

            if (sheet != null)
            {
                e.TableId = sheet.Id;
                return true;
            }

            return false;

        }

    }
}
