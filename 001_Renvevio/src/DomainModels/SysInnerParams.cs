namespace Renvevio.DomainModels
{
    /// <summary>
    /// Spec ids of the system-variable specifications, as seeded in tb_sys_dataspec_summary
    /// (base type 0).
    /// </summary>
    public enum SysInnerParams
    {
        Name = 1,           // 用户姓名
        LoginName = 2,      // 账户名称
        Date = 3,           // 当前日期
        DateTime = 4,       // 当前日期时间
        Department = 5,     // 部门名称
        DepartmentId = 6,   // 部门ID
        Roles = 15,         // 用户角色
        ProfileId = 16,     // 用户ID
        Signature = 20      // 用户签名
    }
}
