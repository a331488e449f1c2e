/*
 * Relation row of a list specification, adding nothing to its base relation type.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class DataSpecListRelationEntity : TableRelationEntity
    {
    }
}
