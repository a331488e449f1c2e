namespace Renvevio.DomainModels
{
    /// <summary>
    /// 类别类型 模板、工作流
    /// </summary>
    public enum CategoryType
    {
        /// <summary>
        /// 模板
        /// </summary>
        Template,

        /// <summary>
        /// 表单设计模板
        /// </summary>
        TemplateInternal,

        /// <summary>
        /// 工作流
        /// </summary>
        WorkFlow,

        /// <summary>
        /// 策略
        /// </summary>
        Strategy,

        /// <summary>
        /// 角色
        /// </summary>
        Role,

    }
}
