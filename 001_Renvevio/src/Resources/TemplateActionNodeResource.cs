/*
 * One node of a template action, ordered by Seq, with an optional ActionId, its tooltip texts, a
 * Setting string, RowState and a list of StoredProcedureParamResource parameters.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class  TemplateActionNodeResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public int? ActionId { get; set; }
        public string ActionName { get; set; }
        /// <summary>
        /// Json.NET skips Condition in both directions, so only RawCondition crosses the wire and
        /// Condition is never set from a request body.
        /// </summary>
        [JsonIgnore]
        public string Condition { get; set; }
        public string RawCondition { get; set; }
        public string Tooltip { get; set; }
        public string NonExecTip { get; set; }
        public int Seq { get; set; }
        public string Setting { get; set; }
        public int RowState { get; set; }
        public List<StoredProcedureParamResource> Parameters { get; set; }
    }
}
