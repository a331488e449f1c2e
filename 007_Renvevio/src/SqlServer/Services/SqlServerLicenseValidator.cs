/*
 * Checks licensing against SQL Server through the ILicenseHelper taken from the current context's
 * services. Validate stores the helper's pair of result and text, and ValidateVersion returns that
 * stored text, so it must be called after Validate.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.SqlServer.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.SqlServer.Services
{
    sealed class SqlServerLicenseValidator : IDbLicenseValidator
    {
        public SqlServerLicenseValidator(
            ICurrentDbContext currentDbContext)
        {
            _currentDbContext = currentDbContext;
        }

        /// <summary>
        /// Always reports false, so no check happens before Validate.
        /// </summary>
        public bool PreValidate()
        {
            return false;
        }

        public bool Validate()
        {
            var dbContext = _currentDbContext.Context;

            // The check runs on a connection to the master database, not the application database.
            var relationalConnection = dbContext.GetService<ISqlServerConnection>().CreateMasterConnection();

            var licenseHelper = dbContext.GetService<ILicenseHelper>();

            _validResult = licenseHelper.ValidateConnection(relationalConnection.DbConnection, DatabaseProviderType.SqlServer);
            
            return _validResult.Item1;
        }

        public string ValidateVersion()
        {
            // Before any Validate call this is the default of the tuple, a null string.
            return _validResult.Item2;
        }

        ICurrentDbContext _currentDbContext;

        (bool, string) _validResult;
    }

}
