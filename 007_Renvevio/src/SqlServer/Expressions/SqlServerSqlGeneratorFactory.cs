/*
 * Builds the SQL Server query generator for Ext expressions from the query SQL generator
 * dependencies given at construction; every CreateExtQueryGenerator call returns a new generator
 * sharing that one dependencies object.
 */
using Microsoft.EntityFrameworkCore.Query;
using Renvevio.Expressions;

namespace Renvevio.SqlServer.Expressions
{
    /// <summary>
    /// Creates the SQL Server generator that handles the Ext expressions.
    /// </summary>
    internal class SqlServerSqlGeneratorFactory : ISqlGeneratorFactory
    {
        private readonly QuerySqlGeneratorDependencies _dependencies;

        public SqlServerSqlGeneratorFactory(QuerySqlGeneratorDependencies dependencies)
        {
            _dependencies = dependencies;
        }

        public QuerySqlGenerator CreateExtQueryGenerator()
        {
            return new ExtSqlServerQuerySqlGenerator(_dependencies);
        }
    }
}
