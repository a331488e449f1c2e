using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// One handled workflow step of a record, as the task controller hands it to the trace:
    /// the flow, the step, the task dealt with, the tasks it raised (only when the step has a
    /// message target) and the instance (only when the step ended the flow).
    /// </summary>
    public class FlowRecordData
    {
        /// <summary>
        /// Reserved columns of the record read with the step.
        /// </summary>
        public IList<DefinedColumn> Columns { get; set; }

        public WorkFlowEntity WorkFlow { get; set; }

        public WorkFlowInstanceEntity WorkFlowInstance { get; set; }

        public WorkFlowActivityEntity WorkFlowActivity { get; set; }

        public IList<WorkFlowTaskEntity> WorkFlowTasks { get; set; }

        public WorkFlowTaskEntity WorkFlowTask { get; set; }
    }
}
