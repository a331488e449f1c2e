/*
 * Generate appends its output to the EF Core IRelationalCommandBuilder it receives.
 */
using Microsoft.EntityFrameworkCore.Storage;

namespace Renvevio.Expressions
{
    public interface ITokenGenerator
    {
        void Generate(IRelationalCommandBuilder builder);
    }
}
