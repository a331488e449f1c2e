/*
 * Stores one permission row that ties a template to a department. It holds integer levels for
 * modify, delete, view and export, and a view filter id. Nullable flags cover create, check, lock,
 * print, import and similar actions. Strings list the disabled and hidden fields and a dynamic
 * style. Each stored property has a private backing field and writes through SetWithNotify from
 * NotificationEntityBase. The NotMapped names, department group, role and ViewFilterCommand are
 * filled by other code and are not saved.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class TemplatePermissionEntity : NotificationEntityBase
    {
        private int _id;
        private int _templateId;
        private int _permissionId;
        private int _deptId;
        private int _modify;
        private int _delete;
        private int _view;
        private int _viewFilterId;
        /// <summary>
        /// The nullable flags start as false, not null, so a new row has every flag off. Null
        /// appears only if something assigns it explicitly.
        /// </summary>
        private bool? _create = false;
        private bool? _fastCreate = false;
        private bool? _fastView = false;
        private bool? _check = false;
        private bool? _uncheck = false;
        private bool? _voided = false;
        private bool? _lock = false;
        private bool? _unlock = false;
        private bool? _print = false;
        /// <summary>
        /// Export is a nullable int starting at 0, unlike the boolean flags around it, so it can
        /// hold more than two states.
        /// </summary>
        private int? _export = 0;
        private bool? _import = false;
        private bool? _notice = false;
        private bool? _download = false;
        private string _disableField;
        private string _hiddenField;
        private string _dynamicStyle;
        /// <summary>
        /// Each setter passes the value and a ref to its backing field to SetWithNotify rather than
        /// assigning directly, so every change goes through the base class. The NotMapped
        /// auto-properties in this class skip that path.
        /// </summary>
        public int Id { get => _id; set => SetWithNotify(value, ref _id); }

        public int TemplateId { get => _templateId; set => SetWithNotify(value, ref _templateId); }

        [NotMapped]
        public string TemplateName { get; set; }

        public int PermissionId { get => _permissionId; set => SetWithNotify(value, ref _permissionId); }

        public int DeptId { get => _deptId; set => SetWithNotify(value, ref _deptId); }

        [NotMapped]
        public string DeptName { get; set; }

        public int Modify { get => _modify; set => SetWithNotify(value, ref _modify); }

        public int Delete { get => _delete; set => SetWithNotify(value, ref _delete); }

        public int View { get => _view; set => SetWithNotify(value, ref _view); }

        public int ViewFilterId { get => _viewFilterId; set => SetWithNotify(value, ref _viewFilterId); }

        /// <summary>
        /// Only ViewFilterId is stored. ViewFilterCommand is NotMapped, so other code must resolve
        /// it from that id, and it stays null until then.
        /// </summary>
        [NotMapped]
        public CommandEntity ViewFilterCommand { get; set; }
        public bool? Create { get=> _create; set => SetWithNotify(value, ref _create); }
        
        public bool? FastCreate { get=> _fastCreate; set => SetWithNotify(value, ref _fastCreate); }
        
        public bool? FastView { get=> _fastView; set => SetWithNotify(value, ref _fastView); }
        
        public bool? Check { get=> _check; set => SetWithNotify(value, ref _check); }
        
        public bool? Uncheck { get=> _uncheck; set => SetWithNotify(value, ref _uncheck); }
        
        public bool? Voided { get=> _voided; set => SetWithNotify(value, ref _voided); }

        public bool? Lock { get=> _lock; set => SetWithNotify(value, ref _lock); }
        
        public bool? Unlock { get=> _unlock; set => SetWithNotify(value, ref _unlock); }

        public bool? Print { get=> _print; set => SetWithNotify(value, ref _print); }

        public int? Export { get => _export; set => SetWithNotify(value, ref _export); }

        public bool? Import { get=> _import; set => SetWithNotify(value, ref _import); }
        
        public bool? Notice { get=> _notice; set => SetWithNotify(value, ref _notice); }
        
        public bool? DownLoad { get=> _download; set => SetWithNotify(value, ref _download); }
        
        public string DisableField { get=> _disableField; set => SetWithNotify(value, ref _disableField); }

        public string HiddenField { get=> _hiddenField; set => SetWithNotify(value, ref _hiddenField); }
        
        public string DynamicStyle { get=> _dynamicStyle; set => SetWithNotify(value, ref _dynamicStyle); }
        
        [NotMapped]
        public IList<int> DeptGroup { get; set; }

        [NotMapped]
        public IList<string> DeptNames { get; set; }

        [NotMapped]
        public int RoleId { get; set; }

        [NotMapped]
        public string RoleName { get; set; }

        /// <summary>
        /// RowState starts at 2 here, the same as in the other template entities in this namespace.
        /// </summary>
        [NotMapped]
        public int RowState { get; set; } = 2;
    }
}
