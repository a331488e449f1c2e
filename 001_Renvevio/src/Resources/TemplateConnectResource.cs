/*
 * Describes a connection from one template to another: name and alias, type and optional timing,
 * source sheet and field, target template and mode, an exec filter, hyperlink, action, trigger,
 * connect and open settings, a history switch, and two lists, Nodes and LinkNodes, of
 * TemplateConnectNodeResource items.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateConnectResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public int Type { get; set; }
        public int? TimingType { get; set; }
        /// <summary>
        /// State starts true, so a connection built from a body that omits it is on.
        /// </summary>
        public bool State { get; set; } = true;
        public int? FromSheet { get; set; }
        public string FromField { get; set; }
        public int TemplateId { get; set; }
        public int? TargetMode { get; set; }
        public int Seq { get; set; }
        /// <summary>
        /// This attribute fixes the JSON key as execFilter, matching the camel-cased C# name.
        /// </summary>
        [JsonProperty("execFilter")]
        public string ExecFilter { get; set; }
        public string TemplateName { get; set; }
        public string PreviewField { get; set; }
        public int HyperLinkType { get; set; }
        public int ActionType { get; set; }
        public int TriggerType { get; set; }
        public bool HistoryEnable { get; set; }
        public int ConnectType { get; set; }
        public int ConnectFlag { get; set; }
        public int OpenType { get; set; }
        public IList<TemplateConnectNodeResource> Nodes { get; set; }
        public IList<TemplateConnectNodeResource> LinkNodes { get; set; }
        public string UnhandleMessage { get; set; }
    }
}
