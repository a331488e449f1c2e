/*
 * Checks the Oracle license for the current context, first without a connection and then against
 * the context's open database connection. The version string from the last Validate call is kept
 * so ValidateVersion can return it afterwards.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Oracle.ManagedDataAccess.Client;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Oracle.Services
{
    internal sealed class OracleLicenseValidator : IDbLicenseValidator
    {
        private ICurrentDbContext _currentDbContext;
        /// <summary>
        /// Holds the (ok, version) pair from the most recent Validate call; it stays at its default
        /// until Validate has run.
        /// </summary>
        private (bool ok, string version) _validResult;

        public OracleLicenseValidator(ICurrentDbContext currentDbContext)
        {
            _currentDbContext = currentDbContext;
        }

        public bool PreValidate()
        {
            var helper = _currentDbContext.Context.GetService<ILicenseHelper>();
            return helper.ValidateLicense(DatabaseProviderType.Oracle);
        }

        public bool Validate()
        {
            var dbConnection = _currentDbContext.Context.Database.GetDbConnection();
            var helper = _currentDbContext.Context.GetService<ILicenseHelper>();
            _validResult = helper.ValidateConnection(dbConnection, DatabaseProviderType.Oracle);
            return _validResult.ok;
        }

        /// <summary>
        /// Reads only the cached result, so calling it before Validate returns null.
        /// </summary>
        public string ValidateVersion()
        {
            return _validResult.version;
        }
    }
}
