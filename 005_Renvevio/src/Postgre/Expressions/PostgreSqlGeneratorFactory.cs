/*
 * Builds the extended PostgreSQL query SQL generator from the EF Core generator dependencies
 * captured at construction. Each CreateExtQueryGenerator call returns a new
 * ExtPostgreQuerySqlGenerator with reverse null ordering enabled and no server version supplied.
 */
using Microsoft.EntityFrameworkCore.Query;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using System;
using Renvevio.Expressions;

namespace Renvevio.Postgre.Expressions
{
    class PostgreSqlGeneratorFactory : ISqlGeneratorFactory
    {
        private readonly QuerySqlGeneratorDependencies _dependencies;
        private readonly INpgsqlOptions _npgsqlOptions;

        public PostgreSqlGeneratorFactory(
            QuerySqlGeneratorDependencies dependencies,
            INpgsqlOptions npgsqlOptions)
        {
            _dependencies = dependencies;
            _npgsqlOptions = npgsqlOptions;
        }

        public virtual QuerySqlGenerator CreateExtQueryGenerator()
        {
            Version version = null;

            // A new instance is made per call because each generator gathers its own command text.
            return new ExtPostgreQuerySqlGenerator(_dependencies, true, version);
        }
    }
}
