/*
 * Declares operations on CommandEntity: parsing and checking it to a string result, and
 * compressing and decompressing it. It also covers reverse translation through an
 * IExpressionTreeReverseTranslator, execution, lookup by predicate, output formatting, and
 * building a SelectContext for permissions.
 */
using System.Threading.Tasks;
using System.Linq.Expressions;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces {

    public interface ICommandRepository : IRepositoryBase {

        Task<string> ParseEntityAsync(CommandEntity entity);

        Task<string> CheckCommandEntityAstCommandAsync(CommandEntity entity);

        Task CompressEntityAsync(CommandEntity entity);

        Task DecompressEntityAsync(CommandEntity entity, int slave);

        Task ReverseCommandEntityAsync(CommandEntity entity, IExpressionTreeReverseTranslator translator);

        /// <summary>
        /// Both execution overloads return a tuple of an integer result and a message; one takes a
        /// UserContext, the other a bare integer key.
        /// </summary>
        Task<(int result, string message)> ExecuteCommandEntityAstAsync(CommandEntity entity, UserContext profile);

        Task<(int result, string message)> ExecuteCommandEntityAstAsync(CommandEntity entity, int key);

        Task<CommandEntity> GetCommandEntityAsync(Expression<System.Func<CommandEntity, bool>> predicate);

        void FormatEntityOutput(CommandEntity entity);

        Task<SelectContext> BuildPermissionContext(SelectContext context, CommandEntity entity);

    }


}
