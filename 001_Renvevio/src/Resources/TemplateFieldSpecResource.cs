/*
 * Describes a spec lookup bound to a table of a template: spec id and type, filter and display,
 * Single and Cache switches, an optional fail text, a Mapping list of DataFieldSpecResource items,
 * Sources ids, and exec condition, expression and parameter strings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateFieldSpecResource
    {
        public int Id { get; set; }
        public int TemplateId { get; set; }
        public int TableId { get; set; }
        public int SpecId { get; set; }
        public int SpecType { get; set; }
        /// <summary>
        /// SpecFilter is not serialized; SpecRawFilter carries the filter in JSON.
        /// </summary>
        [JsonIgnore]
        public string SpecFilter { get; set; }
        public string SpecRawFilter { get; set; }
        public string SpecDisplay { get; set; }
        public bool Single { get; set; }
        public bool Cache { get; set; }
        public int? FailTextId { get; set; }
        public string FailText { get; set; }
        public List<DataFieldSpecResource> Mapping { get; set; }
        public List<int> Sources { get; set; }
        public string ExeCondition { get; set; }
        public string ExeExpression { get; set; }
        public string ExeParam { get; set; }
    }
}
