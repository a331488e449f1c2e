namespace Renvevio.DomainModels
{
    /// <summary>
    /// Values of WorkFlowTaskEntity.FlowEnd: 1 marks the task that ended its flow.
    /// </summary>
    public enum WorkflowFlowEnding
    {
        None = 0,
        Finished = 1
    }
}
