/*
 * Backup settings exchanged as JSON under camel-case keys. Connection is marked JsonIgnore, so it
 * is never written to or read from that JSON and must be assigned separately.
 */
using Newtonsoft.Json;

using System;

namespace Renvevio.DomainModels
{
    public class BackUpObject
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("state")]
        public bool State { get; set; }

        [JsonProperty("startTime")]
        public DateTime StartTime { get; set; }

        [JsonProperty("interval")]
        public int Interval { get; set; }

        [JsonProperty("keepTime")]
        public int KeepTime { get; set; }

        [JsonIgnore]
        public DbConnectionObject Connection { get; set; }
    }
}
