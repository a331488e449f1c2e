/*
 * Unpacks the compressed binary XML syntax trees stored on a strategy link target entity into its
 * AST package, using a bitmask to choose which parts to decompress and logging each part's time.
 */
using System.Data;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Renvevio.Repository
{
    using Renvevio.Interfaces;
    using Renvevio.DomainModels;
    using Zennemex.Renvevio.Sql.Ast;
    using Microsoft.Extensions.Logging;

    internal partial class StrategyRepository : RepositoryBase, IStrategyRepository
    {
        private interface ITableConverter
        {
            object Convert(DataTable table);
        }

        /// <summary>
        /// Bit 1 selects the query, bit 2 the filter and bit 4 the node expressions, so part 5
        /// unpacks the query and nodes but skips the filter; parts with null source bytes are left
        /// untouched.
        /// </summary>
        private async Task PreparingAstCompressedAsync(DomainModels.StrategyLinkTargetEntity entity, int part, CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            // prev is never updated, so each logged cost is measured from the method's start and
            // grows cumulatively.
            var prev = sw.ElapsedMilliseconds;
            if ((part & 1) != 0 && entity.AstQuery is not null)
            {
                var stmts = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<StatementList>(entity.AstQuery);
                // Only the first statement is kept; an empty or null list leaves Query null.
                entity.AstPackage().Query = stmts?.Statements.FirstOrDefault();
                var cost = sw.ElapsedMilliseconds - prev;
                _logger.LogInformation($"Decompress query object finished, timecost=[{cost}ms]");
            }
            if ((part & 2) != 0 && entity.AstFilter is not null)
            {
                var stmts = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<DomainModels.SqlExpressions>(entity.AstFilter);
                entity.AstPackage().Where = stmts?.Where;
                entity.AstPackage().Having = stmts?.Having;
                var cost = sw.ElapsedMilliseconds - prev;
                _logger.LogInformation($"Decompress filter object finished, timecost=[{cost}ms]");
            }
            if ((part & 4) != 0 && entity.Nodes is not null)
            {
                foreach (var node in entity.Nodes.Where(e => e.AstExpression is not null))
                {
                    var astTree = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<DomainModels.SqlExpressions>(node.AstExpression);
                    node.AstPackage().Expression = astTree?.Fragment;
                }
                var cost = sw.ElapsedMilliseconds - prev;
                _logger.LogInformation($"Decompress columns object finished, timecost=[{cost}ms]");
            }
            // Everything above runs synchronously; this only fits the async signature.
            await Task.CompletedTask;
        }
    }
}
