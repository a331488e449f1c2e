namespace Renvevio.DomainModels
{
    /// <summary>
    /// What produced a message: manual sending, a warning or a workflow.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// 手动发送的消息
        /// </summary>
        Message,

        /// <summary>
        /// 报警消息
        /// </summary>
        Warning,

        /// <summary>
        /// 工作流发送消息
        /// </summary>
        WorkFlow
    }
}
