using System.Data.Common;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Storage.Internal;

using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Postgre.Services
{
    /// <summary>
    /// PostgreSQL license validation component
    /// </summary>
    internal sealed class PostgreLicenseValidator: IDbLicenseValidator
    {
        private ICurrentDbContext _currentDbContext;
        /// <summary>
        /// Holds the result of the last Validate call for ValidateVersion; it stays at its default
        /// until Validate runs.
        /// </summary>
        private (bool Result, string message) _validResult;

        /// <summary>
		/// Initializes a new instance of the <see cref="PostgreLicenseValidator"/>
		/// </summary>
        public PostgreLicenseValidator(ICurrentDbContext currentDbContext)
        {
            _currentDbContext = currentDbContext;
        }

        /// <summary>
        /// Pre-validation of the license
        /// </summary>
        public bool PreValidate()
        {
            // The licence helper is resolved from the current context's service provider on each
            // call.
            var licenseHelper = _currentDbContext.Context.GetService<ILicenseHelper>();
            return licenseHelper.ValidateLicense(DatabaseProviderType.PostgreSql);
        }
        
        /// <summary>
        /// Validation of the database connection
        /// </summary>
        public bool Validate()
        {
            // Uses the master connection, not the one bound to the application database.
            var connection = _currentDbContext.Context.GetService<INpgsqlRelationalConnection>()
                .CreateMasterConnection();
            
            var licenseHelper = _currentDbContext.Context.GetService<ILicenseHelper>();
            _validResult = licenseHelper.ValidateConnection(connection.DbConnection, DatabaseProviderType.PostgreSql);
            return _validResult.Result;
        }

        /// <summary>
        /// Message of the last connection validation
        /// </summary>
        public string ValidateVersion()
        {
            // Returns the message from the last Validate call, or null if Validate has not run.
            return _validResult.message;
        }
    }
}
