/*
 * A one-shot startup signal. StartupTask completes when StartupCompleted is called, and the
 * scheduler service awaits it before starting work.
 */
using System.Threading.Tasks;
using Renvevio.Services;

namespace WebApplication.Services
{
    public class ServiceScopeFactoryGuard : IServiceScopeFactoryGuard
    {
        private readonly TaskCompletionSource<int> m_completionSource = new TaskCompletionSource<int>();

        public ServiceScopeFactoryGuard()
        {
            this.m_completionSource = new TaskCompletionSource<int>();
        }

        /// <summary>
        /// Can succeed only once. A second call throws, because the task is already completed.
        /// </summary>
        public void StartupCompleted() => this.m_completionSource.SetResult(0);

        public Task<int> StartupTask => this.m_completionSource.Task;
    }
}
