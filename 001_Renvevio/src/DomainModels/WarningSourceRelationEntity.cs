/*
 * Warning-specific relation type with no members of its own; everything comes from
 * TableRelationEntity.
 */
namespace Renvevio.DomainModels
{
    public class WarningSourceRelationEntity : TableRelationEntity
    {

    }
}
