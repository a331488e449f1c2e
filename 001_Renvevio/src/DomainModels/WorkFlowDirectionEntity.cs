/*
 * Records one link as PrevId and NextId ints, the same type as WorkFlowActivityEntity.Id, along
 * with Condition and RawCondition strings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class WorkFlowDirectionEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Owner { get; set; }
        public int PrevId { get; set; }
        public int NextId { get; set; }
        public string Condition { get; set; }
        public string RawCondition { get; set; }
        public bool SendData { get; set; }
        public bool Distinct { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Not persisted and null until filled, so a direction loaded on its own has no transfer
        /// rows attached.
        /// </summary>
        [NotMapped]
        public ICollection<WorkFlowDataTransferEntity> DataTransfers { get; set; }
    }
}
