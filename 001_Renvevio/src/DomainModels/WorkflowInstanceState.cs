namespace Renvevio.DomainModels
{
    /// <summary>
    /// Status of a workflow instance (tb_sys_workflow_instance.status): 0 while it runs, and a
    /// non-zero value once it has finished.
    /// </summary>
    public enum WorkflowInstanceState
    {
        Running = 0,
        Finish = 1
    }
}
