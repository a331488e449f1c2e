/*
 * Creates ExtOracleQuerySqlGenerator instances from stored dependencies. Each call builds a new
 * generator, so one query's command text and parameters do not carry into the next.
 */
using Microsoft.EntityFrameworkCore.Query;
using Renvevio.Expressions;

namespace Renvevio.Oracle.Expressions
{
    internal class OracleSqlGeneratorFactory : ISqlGeneratorFactory
    {
        private readonly QuerySqlGeneratorDependencies _dependencies;

        public OracleSqlGeneratorFactory(QuerySqlGeneratorDependencies dependencies)
        {
            _dependencies = dependencies;
        }
        public QuerySqlGenerator CreateExtQueryGenerator()
        {
            return new ExtOracleQuerySqlGenerator(_dependencies);
        }
    }
}
