/*
 * Holds one stored definition row plus unmapped graph data: NodeDataArray of
 * WorkFlowActivityEntity and LinkDataArray of WorkFlowDirectionEntity. The database mapping leaves
 * these collections null, so code that loads the row must fill them itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class WorkFlowEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Seq { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
        public string WorkFlowChart { get; set; }
        public int Version { get; set; }
        public int Owner { get; set; }
        public bool State { get; set; }
        public int TemplateId { get; set; }

        [NotMapped]
        public string TemplateName { get; set; }
        /// <summary>
        /// EditLockUser is the only nullable user field here, while CreateUser and LastModUser fall
        /// back to 0 when unset.
        /// </summary>
        public int? EditLockUser { get; set; }
        public int CreateUser { get; set; }
        public DateTime CreateDate { get; set; }
        public int LastModUser { get; set; }
        public DateTime LastModDate { get; set; }

        [NotMapped]
        public int MobileIconId { get; set; }
        /// <summary>
        /// Nodes is a plain list of ints kept apart from NodeDataArray, and nothing here keeps the
        /// two in step.
        /// </summary>
        [NotMapped]
        public IList<int> Nodes { get; set; }
        [NotMapped]
        public ICollection<WorkFlowActivityEntity> NodeDataArray { get; set; }
        [NotMapped]
        public ICollection<WorkFlowDirectionEntity> LinkDataArray { get; set; }
    }
}
