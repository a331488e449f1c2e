/*
 * Describes one configured solution with key, server type, connection, password, system name and
 * an inactive flag.
 */
using Newtonsoft.Json;

namespace Renvevio.Options
{
    public class Solution
    {
        public string Key { get; set; }
        public string ServerType { get; set; }
        public string Connection { get; set; }
        public string Password { get; set; }
        public string SystemName { get; set; }

        /// <summary>
        /// Ignored by JSON, so it is never read from or written to the file and must be set in
        /// code.
        /// </summary>
        [JsonIgnore]
        public int Seq { get; set; }

        public bool InActive { get; set; }
    }
}
