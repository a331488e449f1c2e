/*
 * GetServiceId returns the service identifier of a platform implementation.
 */
namespace Renvevio.Interfaces
{
    /// <summary>
    /// 服务平台接口
    /// </summary>
    public interface IAbstractPlatform
    {
        string GetServiceId();
    }
}
