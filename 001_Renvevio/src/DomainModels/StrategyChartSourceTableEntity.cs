/*
 * Chart-source table type, adding no members to TableSourceEntity.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class StrategyChartSourceTableEntity : TableSourceEntity
    {
    }
}
