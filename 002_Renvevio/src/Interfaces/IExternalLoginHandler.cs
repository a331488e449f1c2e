using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 外部登录响应
    /// </summary>
    public interface IExternalLoginHandler
    {
        /// <summary>
        /// 获取远程响应
        /// </summary>
        /// <param name="client"></param>
        /// <param name="code"></param>
        /// <param name="endPoint"></param>
        /// <returns></returns>
        Task<string> GetOpenIdAsync(string client, string code, EndPointType endPoint);

        /// <summary>
        /// Resolves an id from user name and password over LDAP.
        /// </summary>
        Task<string> GetLdapIdAsync(string userName, string password);
    }
}
