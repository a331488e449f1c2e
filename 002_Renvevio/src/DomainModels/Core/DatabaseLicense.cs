/*
 * Base for licenses that check a database connection; unless a subclass overrides Accept, every
 * connection is rejected with an empty version.
 */
using Microsoft.Extensions.Logging;
using System.Collections;
using System.Data.Common;

namespace Renvevio.DomainModels.Core
{
    internal abstract class DatabaseLicense : AbstractLicense
    {
        protected DatabaseLicense(Hashtable hashtable) : base(hashtable)
        {
        }

        public virtual (bool supported, string serverVersion) Accept(DbConnection connection, ILogger logger)
        {
            return (default, string.Empty);
        }
    }
}
