/*
 * Database server kinds with fixed, non-contiguous values from 19 to 30.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// 数据库服务器类型
    /// </summary>
    public enum DatabaseServer
    {
        SQLServer = 19,
        Oracle = 28,
        MySQL = 29,
        PostgreSQL = 30,
    }
}
