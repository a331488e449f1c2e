/*
 * Creates the MySQL query generator that understands the custom parameter, column and table nodes.
 * It keeps the dependencies it is given, so each call returns a fresh generator built from them.
 */
using Microsoft.EntityFrameworkCore.Query;
using Renvevio.Expressions;

namespace Renvevio.MySql.Expressions
{
    internal class MySqlSqlGeneratorFactory : ISqlGeneratorFactory
    {
        private readonly QuerySqlGeneratorDependencies _dependencies;

        public MySqlSqlGeneratorFactory(QuerySqlGeneratorDependencies dependencies)
        {
            this._dependencies = dependencies;
        }

        public QuerySqlGenerator CreateExtQueryGenerator()
        {
            return new ExtMySqlQuerySqlGenerator(_dependencies);
        }
    }
}
