namespace Renvevio.Repository
{
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;
    using Renvevio.DomainModels;
    using Renvevio.Interfaces;
    using Zennemex.Renvevio.Sql.Ast;

    internal partial class StrategyRepository
    {
        /// <summary>
        /// Unpacks the stored expressions of a link target; part as in PreparingAstCompressedAsync.
        /// </summary>
        public Task DecompressEntityAsync(StrategyLinkTargetEntity entity, int part)
            => PreparingAstCompressedAsync(entity, part, CancellationToken.None);

        /// <summary>
        /// Unpacks what CompressEntityAsync stored for a chart source. Part is a bit mask: 1 query,
        /// 2 filter (where and having), 4 columns.
        /// </summary>
        public async Task DecompressEntityAsync(StrategyChartSourceEntity entity, int part)
        {
            if ((part & 1) != 0 && entity.AstQuery is not null)
            {
                var statements = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<StatementList>(entity.AstQuery);
                entity.AstPackage().Query = statements?.Statements.FirstOrDefault();
            }
            if ((part & 2) != 0 && entity.AstFilter is not null)
            {
                var filter = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(entity.AstFilter);
                entity.AstPackage().Where = filter?.Where;
                entity.AstPackage().Having = filter?.Having;
            }
            if ((part & 4) != 0 && entity.Columns is not null)
            {
                // Columns without a stored expression keep their current one.
                foreach (var column in entity.Columns.Where(e => e.AstExpression is not null))
                {
                    column.AstPackage().Expression = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(column.AstExpression)?.Fragment;
                }
            }
            _logger.LogDebug("Decompress chart source {id}, part {part}", entity.Id, part);
            await Task.CompletedTask;
        }
    }
}
