/*
 * Adds no members to TableRelationEntity and serves as the element type of
 * WriteFormulaEntity.Relations.
 */
namespace Renvevio.DomainModels
{
    public class WriteFormulaRelationEntity : TableRelationEntity
    {
    }
}
