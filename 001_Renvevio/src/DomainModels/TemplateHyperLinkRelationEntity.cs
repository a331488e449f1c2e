/*
 * Ties a template field to a link by TemplateId, FieldId and LinkId.
 */
namespace Renvevio.DomainModels
{
    public class TemplateHyperLinkRelationEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int TemplateId { get; set; }

        public int FieldId { get; set; }

        public int LinkId { get; set; }
    }
}
