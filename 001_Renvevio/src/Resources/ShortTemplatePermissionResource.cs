/*
 * Holds a template's permission rows. ShortTemplatePermissionListResource wraps them in Permission
 * so a whole set travels as one body, and each ShortTemplatePermissionResource ties a template to
 * a PermissionId with its action switches.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.Resources
{
    //模板权限模型
    public class ShortTemplatePermissionListResource
    {
        public IList<ShortTemplatePermissionResource> Permission { get; set; }
    }


    public class ShortTemplatePermissionResource
    {
        public int Id { get; set; }
        public int TemplateId { get; set; }
        public string TemplateName { get; set; }
        public int PermissionId { get; set; }
        /// <summary>
        /// These switches are bool? and start as false when a body leaves them out, but an explicit
        /// JSON null sets them to null, so code reading them must handle three states; Modify,
        /// Delete and View are plain ints instead and start at 0.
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

        /// <summary>
        /// 行状态
        /// </summary>
        public int RowState { get; set; } = 2;
    }
}
