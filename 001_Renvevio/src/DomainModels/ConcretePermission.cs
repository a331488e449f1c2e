namespace Renvevio.DomainModels
{
    /// <summary>
    /// 文件对象
    /// </summary>
    public enum ConcretePermission
    {
        /// <summary>
        ///工作函对象
        /// </summary>
        Workflow = 1,

        /// <summary>
        /// 发起工作流
        /// </summary>
        WorkflowLaunch = 2,
        // Appended from the callers, inferred
        Template = 3
    }
}
