/*
 * Describes a template connection in brief: alias and type, optional timing, source sheet and
 * field, optional target mode, the target template by id and name, state and order, an execution
 * expression with parameters, connect and open settings, an unhandled message and a history flag.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renvevio.Resources
{
    public class ShortTemplateConnectResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }

        public string Alias { get; set; }
        public int Type { get; set; }
        public int? TimingType { get; set; }


        public int? FromSheet { get; set; }
        public string FromField { get; set; }



        public int? TargetMode { get; set; }
        public int TemplateId { get; set; }
        public string TemplateName { get; set; }

        public bool State { get; set; }

        public int Seq { get; set; }

        /// <summary>
        /// JsonProperty pins these keys to execExpression and execParam; ExecParam takes any JSON
        /// object as a JObject.
        /// </summary>
        [JsonProperty("execExpression")]
        public string ExecExpression { get; set; }

        [JsonProperty("execParam")]
        public JObject ExecParam { get; set; }

        public int ConnectType { get; set; }
        public int ConnectFlag { get; set; }
        public string PreviewField { get; set; }

        public int OpenType { get; set; }
        public string UnhandleMessage { get; set; }
        public bool HistoryEnable { get; set; }
    }
}
