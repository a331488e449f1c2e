/*
 * Chart-source relation type, adding no members to TableRelationEntity.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class StrategyChartSourceRelationEntity : TableRelationEntity
    {
    }
}
