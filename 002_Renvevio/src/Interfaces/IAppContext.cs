/*
 * Exposes one read-only string identifier, AppId, and nothing else.
 */
namespace Renvevio.Interfaces
{
    public interface IAppContext
    {
        #region  --Advanced Method--

        string AppId { get; }

        #endregion
    }
}
