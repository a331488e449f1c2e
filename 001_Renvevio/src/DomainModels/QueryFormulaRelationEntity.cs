/*
 * Defines the relation type held in a query formula's Relations list, adding nothing to
 * TableRelationEntity.
 */
namespace Renvevio.DomainModels
{
    public class QueryFormulaRelationEntity : TableRelationEntity
    {
    }
}
