/*
 * Adds no members to TableSourceEntity and serves as the element type of
 * WriteFormulaEntity.Sources.
 */
namespace Renvevio.DomainModels
{
    public class WriteFormulaSourceEntity : TableSourceEntity
    {
    }
}
