/*
 * Sends four kinds of notification, each addressed by a solution string and a set of int user ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
    public interface INotificationHubProxy
    {
        Task SendNewMessageNotify(string solution,IEnumerable<int> user);
        Task SendNewWarningNotify(string solution,IEnumerable<int> user);
        Task SendNewWorkFlowNotify(string solution,IEnumerable<int> user);
        Task SendLogoutNotify(string solution, IEnumerable<int> user);
    }
}
