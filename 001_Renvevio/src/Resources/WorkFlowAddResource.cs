/*
 * Fields needed to add a workflow: name, owner, sequence and template.
 */
namespace Renvevio.Resources
{
    public class WorkFlowAddResource
    {
        public string Name { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public int TemplateId { get; set; }
    }
}
