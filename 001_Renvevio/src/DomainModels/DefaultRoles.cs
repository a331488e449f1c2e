namespace Renvevio.DomainModels
{
    /// <summary>
    /// 默认角色
    /// </summary>
    public enum DefaultRoles
    {
        /// <summary>
        /// 系统管理员
        /// </summary>
        Admin = 2,
        /// <summary>
        /// 设计师
        /// </summary>
        TemplateDesigner = 3,
        /// <summary>
        /// 工作流设计者
        /// </summary>
        WorkFlowDesigner = 4,
        /// <summary>
        /// 部门管理员
        /// </summary>
        DepartmentAdmin = 5
    }
}
