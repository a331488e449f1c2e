/*
 * Holds a template code definition with its node list. Unlike the other template entities here,
 * Nodes and TemplateName carry no NotMapped attribute.
 */
using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    public class TemplateCodeEntity : NotificationEntityBase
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
        public IList<TemplateCodeNodeEntity> Nodes { get; set; }
    }
}
