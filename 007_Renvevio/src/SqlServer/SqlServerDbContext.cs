using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;

namespace Renvevio.SqlServer
{
    /// <summary>
    /// SQL Server context of a solution. Its options carry the shared internal provider
    /// (AddRenvevioSqlServer); the connection string is the current solution's, and the model is
    /// the one IConceptualModelBuilder registers.
    /// </summary>
    public class SqlServerDbContext : DbContext
    {
        private readonly ICurrentDbConnection _connection;

        public SqlServerDbContext(DbContextOptions<SqlServerDbContext> options, ICurrentDbConnection connection)
            : this((DbContextOptions)options, connection)
        {
        }

        protected SqlServerDbContext(DbContextOptions options, ICurrentDbConnection connection)
            : base(options)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlServer(_connection.ConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            this.GetService<IConceptualModelBuilder>().Build(modelBuilder);
        }
    }
}
