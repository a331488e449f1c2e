/*
 * Describes a stored procedure tied to an owner, with its timing, workflow and activity links, run
 * flags and ordering. Unlike ApiCallEntity, its properties are plain auto-properties that do not
 * call SetWithNotify.
 */
namespace Renvevio.DomainModels
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;

    public class StoredProcedureEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public string Name { get; set; }

        public string Alias { get; set; }

        public int Timing { get; set; }

        /// <summary>
        /// NotMapped display and child members such as this one are not persisted with the entity
        /// and stay null until code fills them.
        /// </summary>
        [NotMapped]
        public string TimingName { get; set; }

        public int? WorkFlowId { get; set; }

        [NotMapped]
        public string WorkFlowName { get; set; }

        public string ActivityId { get; set; }

        public string ActivityName { get; set; }

        [NotMapped]
        public IList<int> Activities { get; set; }

        public bool Async { get; set; }

        public bool State { get; set; }

        public bool ApplyWorkFlow { get; set; }

        public int Seq { get; set; }

        public string FormulaType { get; set; }

        public string InputParam { get; set; }

        [NotMapped]
        public IList<StoredProcedureParamEntity> StoredProcedureParams { get; set; }
    }
}
