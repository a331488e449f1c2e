/*
 * Describes a write formula aimed at the target given by TargetId and TargetNativeName: write
 * type, optional apply time, a filter, workflow binding with Activities, and Columns, Sources and
 * Relations lists.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class WriteFormulaResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public int WriteType { get; set; }
        public int? ApplyTime { get; set; }
        public int TargetId { get; set; }
        public string TargetNativeName { get; set; }
        /// <summary>
        /// Filter is skipped by Json.NET, so only RawFilter is read from or written to JSON.
        /// </summary>
        [JsonIgnore]
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
        public bool ApplyWorkFlow { get; set; }
        public int WorkFlowId { get; set; }
        public IList<int> Activities { get; set; }
        public int From { get; set; }
        public IList<WriteFormulaFieldResource> Columns { get; set; }
        public IList<SourceTableResource> Sources { get; set; }
        public IList<SourceRelationResource> Relations { get; set; }
    }
}
