/*
 * Checks the MySQL provider license in two stages. PreValidate asks the license helper, taken from
 * the current DbContext's services, without opening a connection. Validate gives the helper a
 * master connection and keeps the returned pair. ValidateVersion only reads that stored pair, so
 * it must come after Validate; before any Validate call it returns the default, null.
 */
using System;
using Microsoft.EntityFrameworkCore;
using MySql.Data.MySqlClient;
using Renvevio.DomainModels;

namespace Renvevio.MySql.Services
{
    sealed class MySqlLicenseValidator : Interfaces.IDbLicenseValidator
    {
        private Microsoft.EntityFrameworkCore.Infrastructure.ICurrentDbContext _currentDbContext;
        /// <summary>
        /// Set only by Validate; until then it is the default tuple, with IsValid false and Version
        /// null.
        /// </summary>
        private (bool IsValid, string Version) _validResult;

        public MySqlLicenseValidator(Microsoft.EntityFrameworkCore.Infrastructure.ICurrentDbContext currentDbContext)
        {
            this._currentDbContext = currentDbContext;
        }

        public bool PreValidate()
        {
            var licenseHelper = this._currentDbContext.Context.GetService<Renvevio.Interfaces.ILicenseHelper>();
            return licenseHelper.ValidateLicense(DatabaseProviderType.MySql);
        }

        public bool Validate()
        {
            var dataConnection = this._currentDbContext.Context.GetService<Pomelo.EntityFrameworkCore.MySql.Storage.Internal.IMySqlRelationalConnection>();
            var connection = dataConnection.CreateMasterConnection();
            var licenseHelper = this._currentDbContext.Context.GetService<Renvevio.Interfaces.ILicenseHelper>();
            this._validResult = licenseHelper.ValidateConnection(connection.DbConnection, DatabaseProviderType.MySql);
            return this._validResult.IsValid;
        }

        public string ValidateVersion()
        {
            return this._validResult.Version;
        }
    }
}
