/*
 * A plain id-name pair with a nullable id and no change notification, used for
 * DataFieldEntity.SpecItems.
 */
namespace Renvevio.DomainModels
{
    public class IdNameUnitEntity
    {
        public int? Id { get; set; }

        public string Name { get; set; }
    }
}
