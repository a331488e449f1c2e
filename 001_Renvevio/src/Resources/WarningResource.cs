/*
 * Describes a warning rule: receivers, a Distinct switch, a filter, a cron schedule and message,
 * with its output Columns, source tables and relations.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class WarningResource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Distinct { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
        public IList<int> Receiver { get; set; }
        /// <summary>
        /// Filter is not serialized; only RawFilter crosses the wire.
        /// </summary>
        [JsonIgnore]
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        public string CronExpression { get; set; }
        public string Message { get; set; }
        public IList<WarningFieldResource> Columns { get; set; }
        public IList<SourceTableResource> Sources { get; set; }
        public IList<SourceRelationResource> Relations { get; set; }
    }
}
