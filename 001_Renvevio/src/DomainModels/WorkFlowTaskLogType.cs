namespace Renvevio.DomainModels
{
    /// <summary>
    /// deal_type of tb_sys_workflow_task_log: 0 open (not yet dealt), 1 提交, 2 回退 (the codes the
    /// task log views decode).
    /// </summary>
    public enum WorkFlowTaskLogType
    {
        Submission = 0,
        SubmitFinish = 1,
        Back = 2,
        // inferred: a task closed by the automatic workflow job; the views show it as 提交
        Other = 3
    }
}
