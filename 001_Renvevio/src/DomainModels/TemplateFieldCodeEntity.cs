/*
 * Links an owner to a code by CodeId and holds no other data.
 */
namespace Renvevio.DomainModels
{
    public class TemplateFieldCodeEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int CodeId { get; set; }
    }
}
