/*
 * CreateExtQueryGenerator returns an EF Core QuerySqlGenerator.
 */
using Microsoft.EntityFrameworkCore.Query;

namespace Renvevio.Expressions
{
    public interface ISqlGeneratorFactory
    {
        QuerySqlGenerator CreateExtQueryGenerator();
    }
}
