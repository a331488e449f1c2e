/*
 * Holds one permission grant of a strategy, with department and role values kept only in memory.
 * Also defines a group type that pairs a role with department ids and a list of grants.
 */
using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    using System;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// 策略授权
    /// </summary>
    public class StrategyPermissionEntity : NotificationEntityBase
    {
        /// <summary>
        /// 主键
        /// </summary>
        public int Id { set; get; }
        /// <summary>
        /// 策略ID
        /// </summary>
        public Int32 StrategyId { set; get; }
        /// <summary>
        /// 权限类型
        /// </summary>
        public Int32 PermissionId { set; get; }
        /// <summary>
        /// 前台显示
        /// </summary>
        public Boolean FrontDisplay { set; get; }
        /// <summary>
        /// 部门
        /// </summary>
        [NotMapped]
        public Int32 DeptId { set; get; }
        /// <summary>
        /// 部门名称
        /// </summary>
        [NotMapped]
        public String DeptName { set; get; }
        /// <summary>
        /// 角色
        /// </summary>
        [NotMapped]
        public Int32 RoleId { set; get; }
        /// <summary>
        /// 角色名称
        /// </summary>
        [NotMapped]
        public String RoleName { set; get; }
    }

    /// <summary>
    /// A plain holder, not derived from NotificationEntityBase and without mapping attributes; it
    /// pairs one role with several department ids and with the grants in Items.
    /// </summary>
    public class StrategyPermissionGroup
    {
        public int Id { get; set; }
        public int StrategyId { get; set; }
        public int RoleId { get; set; }
        public string RoleName { get; set; }
        /// <summary>
        /// List of department ids, with DeptNames holding their names as one string.
        /// </summary>
        public IList<int> DeptId { get; set; }
        public string DeptNames { get; set; }
        public bool FrontDisplay { get; set; }
        public IList<StrategyPermissionEntity> Items { get; set; }
    }
}
