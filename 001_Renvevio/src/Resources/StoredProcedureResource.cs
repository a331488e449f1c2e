using System.Collections.Generic;

namespace Renvevio.Resources
{
    /// <summary>
    /// A stored procedure bound to a form. From, when above zero, names an existing procedure to
    /// copy instead of the posted fields.
    /// </summary>
    public class StoredProcedureResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public int Timing { get; set; }
        public string TimingName { get; set; }
        public bool ApplyWorkFlow { get; set; }
        public int? WorkFlowId { get; set; }
        public string WorkFlowName { get; set; }
        public IList<int> Activities { get; set; }
        public string ActivityName { get; set; }
        public bool Async { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
        public string FormulaType { get; set; }
        public string InputParam { get; set; }
        public int From { get; set; }
        public IList<StoredProcedureParamResource> StoredProcedureParams { get; set; }
    }
}
