using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;

namespace Renvevio.Postgre
{
    /// <summary>
    /// PostgreSQL context of a solution. Its options carry the shared internal provider
    /// (AddRenvevioPostgre); the connection string is the current solution's, and the model is
    /// the one IConceptualModelBuilder registers.
    /// </summary>
    public class PostgreDbContext : DbContext
    {
        private readonly ICurrentDbConnection _connection;

        public PostgreDbContext(DbContextOptions<PostgreDbContext> options, ICurrentDbConnection connection)
            : this((DbContextOptions)options, connection)
        {
        }

        protected PostgreDbContext(DbContextOptions options, ICurrentDbConnection connection)
            : base(options)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(_connection.ConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            this.GetService<IConceptualModelBuilder>().Build(modelBuilder);
        }
    }
}
