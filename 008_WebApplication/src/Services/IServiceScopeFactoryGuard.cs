/*
 * Pairs a method that marks startup as completed with a startup task that yields an int.
 */
using System.Threading.Tasks;

namespace WebApplication.Services
{
    public interface IServiceScopeFactoryGuard
    { 
        void StartupCompleted();
        Task<int> StartupTask { get; }
    }
}
