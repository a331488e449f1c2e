namespace Renvevio.Interfaces
{
    /// <summary>
    /// 服务平台工厂类
    /// </summary>
    public interface IAbstractPlatformFactory
    {
        /// <summary>
        /// 创建一个抽象的服务平台
        /// </summary>
        IAbstractPlatform Create();
    }
}
