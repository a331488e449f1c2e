/*
 * Reads a general license from its hashtable: each property looks up one Resources key and parses
 * it on every access, so nothing is cached. JsonProperty attributes choose what goes into the
 * serialized form, while Id, Type, IsOem and LicenseProductVersion are left out. Valid combines
 * IsMajorVersionMatch with ExpiryDate. TryGetComparison reads a StringComparison straight from a
 * table without building a license.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Linq;

namespace Renvevio.DomainModels.Core
{
    internal sealed class BasicLicense : AbstractLicense
    {
        public BasicLicense(Hashtable hashtable) : base(hashtable)
        {
        }

        [JsonIgnore]
        public int Id
        {
            get
            {
                if (int.TryParse(LicenseTable[Resources.licenseId]?.ToString(), out var id))
                {
                    return id;
                }

                return default;
            }
        }

        [JsonProperty("productName")]
        public string ProductName => LicenseTable[Resources.licenseProductName]?.ToString() ?? string.Empty;

        /// <summary>
        /// Reports the built-in Resources.Version ("3.3.0"), not the license's own product version,
        /// which LicenseProductVersion gives.
        /// </summary>
        [JsonProperty("productVersion")]
        public string ProductVersion => Resources.Version.ToString();

        [JsonIgnore]
        public string LicenseProductVersion => LicenseTable[Resources.licenseProductVersion]?.ToString() ?? string.Empty;

        [JsonProperty("version")]
        public string Version => LicenseTable[Resources.licenseVersion]?.ToString() ?? string.Empty;

        [JsonIgnore]
        public int Type
        {
            get
            {
                int type;
                // Unparsable, zero and negative values all map to -1, so any valid type is
                // positive.
                if (!(int.TryParse(LicenseTable[Resources.licenseType]?.ToString(), out type) && type > 0))
                {
                    return -1;
                }

                return type;
            }
        }

        [JsonProperty("code")]
        public string Code => LicenseTable[Resources.licenseCode]?.ToString() ?? string.Empty;

        [JsonProperty("expiryDate")]
        public DateTime? ExpiryDate
        {
            get
            {
                DateTime datetime;
                // Parsed with the current culture; a missing or unparsable date gives null, which
                // Valid treats as no expiry.
                if (!DateTime.TryParse(LicenseTable[Resources.licenseExpiryDate]?.ToString(), out datetime))
                {
                    return default(DateTime?);
                }

                return datetime;
            }
        }

        [JsonProperty("concurrent")]
        public int Concurrent
        {
            get
            {
                int concurrent;
                if (!int.TryParse(LicenseTable[Resources.licenseConcurrent]?.ToString(), out concurrent))
                {
                    return 0;
                }

                return concurrent;
            }
        }

        [JsonProperty("from")]
        public string From => LicenseTable[Resources.licenseFrom]?.ToString() ?? string.Empty;

        [JsonProperty("to")]
        public string To => LicenseTable[Resources.licenseTo]?.ToString() ?? string.Empty;

        [JsonIgnore]
        public bool IsOem
        {
            get
            {
                // Only a positive integer sets the flag; missing, zero or non-numeric values leave
                // it false.
                return int.TryParse(LicenseTable[Resources.licenseOem]?.ToString(), out var oem) && oem > 0;
            }
        }

        public bool IsMajorVersionMatch()
        {
            var original = LicenseProductVersion;
            // Keeps only the leading ASCII digits: "3.1.2" gives "3" and "12beta" gives "12". A
            // value starting with a non-digit gives "", which fails to parse, so the method
            // returns false.
            var value = string.Join(string.Empty, original.TakeWhile(e => e >= '0' && e <= '9'));
            if (int.TryParse(value, out var major))
            {
                // Accepts the built-in major (3) and also major 2: "2.5" and "3.0" pass, "4.0"
                // fails.
                return Resources.Version.Major == major || major == 2;
            }

            return false;
        }

        public bool Valid()
        {
            if (IsMajorVersionMatch())
            {
                if (ExpiryDate.HasValue)
                {
                    // Compared with local time; an expiry equal to now already counts as invalid.
                    return ExpiryDate > DateTime.Now;
                }

                return true;
            }

            return false;
        }

        public static bool TryGetComparison(Hashtable hashtable, out StringComparison comparison)
        {
            bool suceed = false;
            // Falls back to Ordinal and returns false when the table is null, the entry is missing
            // or not an int, or the int is not a defined StringComparison. For example, "5" gives
            // OrdinalIgnoreCase and true, while "9" gives Ordinal and false.
            if (!(hashtable != null &&
                int.TryParse(hashtable[AbstractLicense.Resources.licenseOrder]?.ToString(), out var code) &&
                Enum.IsDefined(typeof(StringComparison), code)))
            {
                comparison = StringComparison.Ordinal;
            }
            else
            {
                comparison = (StringComparison)code;
                suceed = true;
            }

            return suceed;
        }
   }
}
