/*
 * Describes an information entry: an optional apply time, a target with an optional mode, a
 * filter, state and order, a report flag, receivers with a receiver type and organisation types,
 * content in two forms, and its columns.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class InformationResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }

        public int? ApplyTime { get; set; }

        public int TargetId { get; set; }

        public int? TargetMode { get; set; }
        public string TargetName { get; set; }
        public string TargetNativeName { get; set; }

        /// <summary>
        /// Only RawFilter crosses JSON because Newtonsoft ignores Filter, whereas Content and
        /// RawContent are both serialized.
        /// </summary>
        [JsonIgnore]
        public string Filter { get; set; }
        public string RawFilter { get; set; }

        public bool State { get; set; }
        public int Seq { get; set; }

        /// <summary>
        /// AllowReport starts true when a body omits it.
        /// </summary>
        public bool AllowReport { get; set; } = true;
        public int From { get; set; }

        public List<IdNameUnitResource> Receiver { get; set; }
        public int ReceiverType { get; set; }
        public List<int> OrgType { get; set; }

        public string Content { get; set; }
        public string RawContent { get; set; }

        public IList<InformationFieldResource> Columns { get; set; }
    }
}
