/*
 * Relation entry used in ControlEntity.Relations, adding no members to TableRelationEntity.
 */
namespace Renvevio.DomainModels
{
    public class ControlSourceRelationEntity : TableRelationEntity
    {
    }
}
