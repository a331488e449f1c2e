/*
 * Describes a style action of a template: name, Seq, State, Timing, a filter, referenced fields,
 * an optional workflow binding with Activities, an origin field with head and tail offsets, a
 * direction, an action code and a mobile field string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateStyleActionResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
        public int Timing { get; set; }
        /// <summary>
        /// Filter is skipped by Json.NET; RawFilter and AstFilter are serialized, the byte array as
        /// a base64 string.
        /// </summary>
        [JsonIgnore]
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        public byte[] AstFilter { get; set; }
        public string ReferenceFields { get; set; }
        public bool ApplyWorkFlow { get; set; }
        public int? WorkFlowId { get; set; }
        public IList<int> Activities { get; set; }
        public int OriginField { get; set; }
        public int HeadOffset { get; set; }
        public int TailOffset { get; set; }
        public int Direction { get; set; }
        public int Action { get; set; }
        public string MobileField { get; set; }
    }
}
