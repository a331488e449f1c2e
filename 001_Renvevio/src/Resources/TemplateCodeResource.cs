/*
 * Describes a template code rule: Name, a string Type, Function, the target TemplateId and
 * TemplateName, an optional TargetMode, and its Nodes as TemplateCodeNodeResource field mappings.
 */
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateCodeResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public bool State { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public int Function { get; set; }
        public int TemplateId { get; set; }
        public int? TargetMode { get; set; }
        public int Seq { get; set; }
        public string TemplateName { get; set; }
        public IList<TemplateCodeNodeResource> Nodes { get; set; }
    }
}
