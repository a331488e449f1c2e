/*
 * Wraps a license held as a Hashtable of string keys and gives subclasses a shared read-only view
 * of that table, along with the key constants they index it with. Resources also holds the
 * built-in product Version, 3.3.0, which BasicLicense reports and checks license versions against.
 */
using Newtonsoft.Json;
using System;
using System.Collections;

namespace Renvevio.DomainModels.Core
{
    internal abstract class AbstractLicense
    {
        /// <summary>
        /// The table reference is stored as given, so later changes to the table show through every
        /// property; Identity alone tolerates a null table.
        /// </summary>
        protected AbstractLicense(Hashtable hashtable)
        {
            LicenseTable = hashtable;
        }

        protected Hashtable LicenseTable { get; }

        [JsonIgnore]
        public object Identity => LicenseTable?[Resources.licenseIdentify];

        protected class Resources
        {
            public static Version Version = new Version(3, 3, 0);

            public const string licenseIdentify = "0";

            public const string licenseCode = "5437";

            public const string licenseConcurrent = "5507";

            public const string licenseExpiryDate = "5591";

            public const string licenseFrom = "5683";

            public const string licenseId = "5779";

            public const string licenseProductName = "5849";

            public const string licenseProductVersion = "5923";

            public const string licenseTo = "6043";

            public const string licenseType = "6121";

            public const string licenseVersion = "6287";

            public const string licenseOem = "6301";

            public const string licenseOrder = "6311";

            public const string licenseSqlServerEdition = "6299";

            public const string licenseSqlServerLocalDb = "6301";
        }
   }
}
