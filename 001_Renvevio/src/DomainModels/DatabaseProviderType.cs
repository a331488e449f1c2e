/*
 * Database provider kinds; None is 0, and LocalDB, listed last, is 5.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// 数据库标识
    /// </summary>
    public enum DatabaseProviderType
    {
        None,
        SqlServer,
        Oracle,
        MySql,
        PostgreSql
        , LocalDB
    }
}
