/*
 * Workflow header data with no node or link lists: id, type, name, sequence, owner, state and
 * template, plus a category path of int ids.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class WorkFlowAttributeResource
    {
        public int Id { get; set; }

        public int Type { get; set; }

        public string Name { get; set; }

        public int Seq { get; set; }

        public int Owner { get; set; }

        public bool State { get; set; }

        public int TemplateId { get; set; }

        public string TemplateName { get; set; }

        public IList<int> CategoryPath { get; set; }
    }
}
