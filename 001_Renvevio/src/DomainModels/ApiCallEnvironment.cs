/*
 * Resolves named values for one API call by trying three sources in order: variables stored
 * through the base class, then the default value of the call's matching parameter, then the parent
 * environment. WithCall and WithParameter return the same instance so they can be chained, and
 * Reset clears the call as well as the base state so the object can be reused.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

namespace Renvevio.DomainModels
{
    public class ApiCallEnvironment : EnvironmentBase
    {
        private ApiCallEntity _api;

        public ApiCallEntity ApiCall => _api;

        public ApiCallEnvironment(DbContext dbContext) : base(dbContext) { }

        public override async Task<string> GetValueAsync(string name)
        {
            string result = await base.GetValueAsync(name);

            if (result == null)
            {
                // Parameter names are matched case-sensitively here, unlike the base class's
                // ignore-case variable lookup.
                result = _api?.Parameters.FirstOrDefault(e => e.KeyName == name)?.DefaultValue;
            }

            if (result == null && Parent != null)
            {
                result = await Parent.GetValueAsync(name);
            }

            return result;
        }

        public ApiCallEnvironment WithCall(ApiCallEntity entity)
        {
            _api = entity;

            return this;
        }

        public ApiCallEnvironment WithParameter(IDictionary<string, object> input)
        {
            foreach(var kv in input)
            {
                SetValue(kv.Key, kv.Value);
            }
            return this;
        }

        public override void Reset()
        {
            _api = null;
            base.Reset();
        }
    }
}
