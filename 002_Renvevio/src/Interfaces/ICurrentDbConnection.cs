/*
 * Describes the current database connection through an invariant key, a scheduler name, a settable
 * key, a numeric type and the connection string, with Inject taking a RenvevioProject. Extending
 * IMutableAnnotatable lets annotations be set on it.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Metadata;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface ICurrentDbConnection : IMutableAnnotatable
    {
        #region -- Advanced Method --

        string InvariantKey { get; }

        string Scheduler { get; }

        string Key { get; set; }

        int Type { get; }

        string ConnectionString { get; }

        void Inject(RenvevioProject project);
        #endregion
    }
}
