/*
 * Builds per-provider singleton dependency sets from a DatabaseProviderType or a DatabaseServer
 * and resolves services from them. It also declares a validator with pre-validation, validation
 * and a version string.
 */
using System.Data.Common;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;

namespace Renvevio.Interfaces
{
	public interface IDbSingletonDependenciesFactory
	{
		IDbSingletonDependencies Create(DatabaseProviderType type);

		IDbSingletonDependencies Create(DatabaseServer type);
	}

	public interface IDbSingletonDependencies : IDatabaseProvider
	{
		T GetService<T>();
	}

    public interface IDbLicenseValidator
    {
        bool PreValidate();
        
        bool Validate();

        string ValidateVersion();
    }
}
