/*
 * Stores one SourceField and TergetField pairing tied to a direction by DirectionId, an int
 * matching WorkFlowDirectionEntity.Id.
 */
using System;

namespace Renvevio.DomainModels
{
    public class WorkFlowDataTransferEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int DirectionId { get; set; }
        public int SourceField { get; set; }
        public int TergetField { get; set; }
        public int Type { get; set; }
    }
}
