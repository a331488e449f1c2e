/*
 * Records the EF Core model snapshot for the PostgreSQL context; it declares no entities, only the
 * product version and a 63-character identifier length limit as model annotations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NpgsqlTypes;
using Renvevio.Postgre;

namespace Renvevio.Postgre.Migrations
{
    [DbContext(typeof(PostgreDbContext))]
    partial class PostgreDbContextModelSnapshot : ModelSnapshot
    {
        public PostgreDbContextModelSnapshot()
        {

        }

        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.32")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);
        }
    }
}
