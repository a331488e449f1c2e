/*
 * Database states counted from Unknown at 0 to HighVersion at 5, with Normal at 1; Abnormal sits
 * apart at int.MaxValue.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// 数据库状态
    /// </summary>
    public enum DatabaseState
    {
        Unknown,
        Normal,
        NotExist,
        Empty,
        LowVersion,
        HighVersion,
        Abnormal = 0x7fffffff
    }
}
