/*
 * Brief activity entry with its owner and the template it uses, given by id and name.
 */
namespace Renvevio.Resources
{
    public class ShortWorkFlowActivityResource
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public string Name { get; set; }

        public int TemplateId { get; set; }

        public string TemplateName { get; set; }
    }
}
