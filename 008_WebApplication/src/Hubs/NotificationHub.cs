/*
 * SignalR hub, reachable only with a JWT bearer token, that places each connection into groups
 * keyed by its p_sid claim and by p_sid plus sub. Messages can therefore target every connection
 * of a solution or of one user within it.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using WebApplication.IdentityServer;

namespace WebApplication.Hubs
{
    [EnableCors("HubCorsPolicy")]
    [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    public class NotificationHub : Hub<INotificationClient>
    {
        private readonly ILogger _logger;

        public NotificationHub(ILogger<NotificationHub> logger)
        {
            _logger = logger;
        }

        public override async Task OnConnectedAsync()
        {
            var user = Context.User;
            var uid = user.FindFirst(claim => claim.Type == "sub")?.Value;
            var solution = user.FindFirst(claim => claim.Type == "p_sid")?.Value;

            var resutl = false;
            // Both claims are required; a connection missing either stays connected but joins no
            // group. For p_sid s1 and sub u9 the groups are s1 and s1/u9, and both values are kept
            // in Context.Items for the life of the connection.
            if (!string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(solution))
            {
                await Groups.AddToGroupAsync(Context.ConnectionId, solution);
                await Groups.AddToGroupAsync(Context.ConnectionId, solution + "/" + uid);

                Context.Items.Add("p_uid", uid);
                Context.Items.Add("p_sid", solution);
                resutl = true;
            }

            _logger.LogInformation(string.Format("User {0} in system {1} join group result {2}", uid, solution,
                resutl));

            await base.OnConnectedAsync();
        }
    }
}
