/*
 * Input for updating a template: its Id, ParentId, Seq, Name and Lock value.
 */
namespace Renvevio.Resources
{
    public class TemplateUpdateResource
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public int Lock { get; set; }
    }
}
