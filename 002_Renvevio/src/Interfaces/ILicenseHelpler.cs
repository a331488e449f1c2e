/*
 * ILicenseHelper covers concurrent accounts per endpoint, info by type, OEM enablement, connection
 * validation and per-provider validation. ILicenseProvider supplies a License string together with
 * an int Priority.
 */
using System.Data.Common;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface ILicenseHelper
    {
        int GetAccountConcurrent(int endpoint);

        /// <summary>
        /// 天软组件
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        object LicenseInfo(int type);
        bool IsEnableOem();
        (bool result, string connection) ValidateConnection(DbConnection dbConnection, DatabaseProviderType type);
        bool ValidateLicense(DatabaseProviderType type);
    }
    public interface ILicenseProvider
    {
        string License { get; }
        int Priority { get; }
    }

}
