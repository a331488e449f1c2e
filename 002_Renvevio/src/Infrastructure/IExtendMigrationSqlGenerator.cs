using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Infrastructure
{
    /// <summary>
    /// A provider's own migrations SQL generator; where a database part registers one, it is used
    /// in place of EF Core's IMigrationsSqlGenerator.
    /// </summary>
    public interface IExtendMigrationSqlGenerator : IMigrationsSqlGenerator
    {
    }
}
