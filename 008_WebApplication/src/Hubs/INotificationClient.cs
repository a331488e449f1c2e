/*
 * Declares four parameterless asynchronous callbacks that can be invoked on connected notification
 * clients.
 */
using System.Threading.Tasks;

namespace WebApplication.Hubs
{
    public interface INotificationClient
    {
        Task ReceiveNotification();
        Task ReceiveWarning();
        Task ReceiveUpcoming();
        Task ReceiveLogout();
    }
}
