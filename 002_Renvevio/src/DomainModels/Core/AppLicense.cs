/*
 * Exposes a license table's concurrent entry as an int, parsed again on every read.
 */
using System.Collections;

namespace Renvevio.DomainModels.Core
{
    internal sealed class AppLicense : AbstractLicense
    {
        public AppLicense(Hashtable hashtable) : base(hashtable)
        {
        }

        public int Concurrent
        {
            get
            {
                // A missing entry, a null value or text that isn't an int all give 0.
                if (int.TryParse(LicenseTable[Resources.licenseConcurrent]?.ToString(), out var concurrent))
                {
                    return concurrent;
                }

                return default;
            }
        }
    }
}
