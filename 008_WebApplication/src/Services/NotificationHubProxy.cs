/*
 * Sends SignalR notifications of four kinds (new message, warning, workflow item, logout) to users
 * through the notification hub context. Each user is reached through a group named
 * solution/userId. Each method removes duplicate ids and awaits the sends one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using WebApplication.Hubs;
using Renvevio.Interfaces;

namespace WebApplication.Services
{
    public class NotificationHubProxy : INotificationHubProxy
    {

        private readonly IHubContext<NotificationHub, INotificationClient> _hubContext;

        public NotificationHubProxy(IHubContext<NotificationHub, INotificationClient> hubContext)
        {
            _hubContext = hubContext;
        }
        public async Task SendNewMessageNotify(string solution, IEnumerable<int> user)
        {
            // Distinct makes a repeated id get one notification. Example: solution "s1" with users
            // [3, 3, 5] sends to groups "s1/3" and "s1/5" only. An empty list sends nothing.
            foreach (var item in user.Distinct())
            {
                await _hubContext.Clients.Group($"{solution}/{item}").ReceiveNotification();
            }
        }

        public async Task SendNewWarningNotify(string solution, IEnumerable<int> user)
        {
            foreach (var item in user.Distinct())
            {
                // Same group naming as the message notify; only the client method differs.
                await _hubContext.Clients.Group($"{solution}/{item}").ReceiveWarning();
            }
        }

        public async Task SendNewWorkFlowNotify(string solution, IEnumerable<int> user)
        {
            foreach (var item in user.Distinct())
            {
                await _hubContext.Clients.Group($"{solution}/{item}").ReceiveUpcoming();
            }
        }

        public async Task SendLogoutNotify(string solution, IEnumerable<int> user)
        {
            foreach (var item in user.Distinct())
            {
                // Logout is pushed to every connection in the user's group for that solution.
                await _hubContext.Clients.Group($"{solution}/{item}").ReceiveLogout();
            }
        }
    }
}
