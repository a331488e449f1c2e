namespace WorkApplication.Application.WorkFlow
{
    /// <summary>
    /// Positions in the opinion table of a task's record: the opinion, then its note (the order
    /// HandleWorkflowDeal reads them in).
    /// </summary>
    public enum WorkFlowFormColumn
    {
        API = 0,
        APP = 1
    }
}
