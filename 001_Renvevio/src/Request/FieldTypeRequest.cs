/*
 * Identifies a field type by id, owner and base type.
 */
namespace Renvevio.Request
{
    public class FieldTypeRequest
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public int BaseType { get; set; }
    }
}
