/*
 * Per-role counterpart of the short permission rows: TemplateComposePermissionListResource wraps a
 * Permission list, and each TemplateComposePermissionResource adds a view filter, field disable,
 * hide and style settings, department groups with their names, and the RoleId and RoleName it
 * applies to.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Renvevio.DomainModels;

namespace Renvevio.Resources
{
    //模板权限模型
    public class TemplateComposePermissionListResource
    {
        public IList<TemplateComposePermissionResource> Permission { get; set; }
    }


    public class TemplateComposePermissionResource
    {
        public int Id { get; set; }
        public int TemplateId { get; set; }
        public string TemplateName { get; set; }
        public int PermissionId { get; set; }
        /// <summary>
        /// As in the short form, these bool? switches start false when omitted but become null on
        /// an explicit JSON null.
        /// </summary>
        public bool? Create { get; set; } = false;
        public bool? FastCreate { get; set; } = false;
        public int Modify { get; set; }
        public int Delete { get; set; }
        public int View { get; set; }
        public bool? FastView { get; set; } = false;
        public bool? Print { get; set; } = false;
        public int? Export { get; set; } = 0;
        public bool? Import { get; set; } = false;
        /// <summary>
        /// 审核权限  B|C
        /// </summary>
        public bool? Check { get; set; } = false;
        /// <summary>
        ///弃审权限   D|C
        /// </summary>
        public bool? Uncheck { get; set; } = false;
        /// <summary>
        /// ViewFilterId and ViewFilterCommand are set independently; this class does not derive one
        /// from the other.
        /// </summary>
        public int ViewFilterId { get; set; }
        public CommandResource ViewFilterCommand { get; set; }
        /// <summary>
        /// 作废权限
        /// </summary>
        public bool? Voided { get; set; } = false;
        /// <summary>
        /// 锁单
        /// </summary>
        public bool? Lock { get; set; } = false;
        /// <summary>
        /// 解锁
        /// </summary>
        public bool? Unlock { get; set; } = false;
        public string DisableField { get; set; }
        public string HiddenField { get; set; }
        public string DynamicStyle { get; set; }
        /// <summary>
        /// DeptGroup is a list of ints and DeptNames a list of strings; nothing here ties their
        /// lengths or order together, so code pairing them by index must check both.
        /// </summary>
        public IList<int> DeptGroup { get; set; }
        public IList<string> DeptNames { get; set; }
        public int RoleId { get; set; }
        public string RoleName { get; set; }
        /// <summary>
        /// 行状态
        /// </summary>
        public int RowState { get; set; } = 2;
    }
}
