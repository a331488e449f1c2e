/*
 * Holds system version numbers, user limit, company name and expiry date.
 */
using System;

namespace Renvevio.Options
{
    public class SystemOption
    {
        public int VersionMajor { get; set; }

        public int VersionMinor { get; set; }

        public int VersionPatch { get; set; }

        public int MaxOnlineUserCount { get; set; }

        public string Company { get; set; }

        public DateTime ExpiryDate { get; set; }

        /// <summary>
        /// Static, so one value shared by the whole program rather than per instance; it starts at
        /// 100.
        /// </summary>
        public static int Level { get; set; } = 100;
    }
}
