/*
 * Supplies values for one API server from the variables of the server's bound environment.
 * WithServer attaches the server and returns the same instance for chaining, and Reset drops the
 * server before clearing the base state.
 */
using System.Linq;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

namespace Renvevio.DomainModels
{
    public class ApiServerEnvironment : EnvironmentBase
    {
        private ApiServerEntity _apiServer;

        public ApiServerEntity Server => _apiServer;

        public ApiServerEnvironment(DbContext dbContext) : base(dbContext)
        {
        }

        public ApiServerEnvironment WithServer(ApiServerEntity entity)
        {
            _apiServer = entity;

            return this;
        }

        public override void Reset()
        {
            _apiServer = null;
            base.Reset();
        }

        public override async Task<string> GetValueAsync(string name)
        {
            // A null at any step yields null: no server, no binding, no variable list, or no
            // variable with that name. The name match is case-sensitive.
            string result = _apiServer?.BindingEnv?.Variables?.FirstOrDefault(e => e.Name == name)?.Value;

            if (result == null && Parent != null)
            {
                result = await base.GetValueAsync(name);
            }
            return result;
        }
    }
}
