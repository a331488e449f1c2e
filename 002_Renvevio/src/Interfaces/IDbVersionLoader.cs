/*
 * Produces IDbProviderFactory instances from either a provider type string or an existing
 * DbConnection. Each instance wraps an ADO.NET DbProviderFactory, creates commands, connections,
 * adapters and parameters, and lists system database names.
 */
using System.Data.Common;
using System.Collections.Generic;

namespace Renvevio.Interfaces
{
	public interface IDbProviderFactoryFactory
	{
		IDbProviderFactory Create(string type);

		IDbProviderFactory Create(DbConnection connection);
	}

	public interface IDbProviderFactory
	{
		DbProviderFactory Factory();

		DbCommand CreateCommand();

		DbCommandBuilder CreateCommandBuilder();

		DbConnection CreateConnection();

		DbConnectionStringBuilder CreateConnectionStringBuilder();

		DbDataAdapter CreateDataAdapter();

		DbParameter CreateParameter();

		IReadOnlyCollection<string> SystemDatabase();
    }
}
