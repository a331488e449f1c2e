namespace Renvevio.Interfaces
{
    /// <summary>
    /// Source of unique long ids.
    /// </summary>
    public interface IDistributedIdProvider
    {
        /// <summary>
        /// 获取下一个分布式ID
        /// </summary>
        /// <returns></returns>
        long NextId();
    }
}
