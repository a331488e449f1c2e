/*
 * Holds one instance row. Each stored property sends its setter through the inherited
 * SetWithNotify, passing the backing field by reference. The [NotMapped] members are plain
 * auto-properties that bypass that call. Those unmapped values (Creator, Note, TemplateId,
 * RecordId and the list fields) are filled only when some query sets them, and after a plain load
 * they hold null or 0.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class WorkFlowInstanceEntity : NotificationEntityBase
    {
        /// <summary>
        /// A string key, unlike the int ids of the definition entities, and the same type as
        /// InstanceId on WorkFlowTaskEntity and WorkFlowTaskLogEntity.
        /// </summary>
        private string _id;
        public string Id
        {
            get { return _id; }
            set { SetWithNotify(value, ref _id); }
        }

        private int _owner;
        public int Owner
        {
            get { return _owner; }
            set { SetWithNotify(value, ref _owner); }
        }

        private int _seq;
        public int Seq
        {
            get { return _seq; }
            set { SetWithNotify(value, ref _seq); }
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set { SetWithNotify(value, ref _name); }
        }

        private DateTime _startDate;
        public DateTime StartDate
        {
            get { return _startDate; }
            set { SetWithNotify(value, ref _startDate); }
        }

        /// <summary>
        /// EndDate is nullable, so an instance can exist with no end date, whereas StartDate is not
        /// and defaults to DateTime.MinValue when unset.
        /// </summary>
        private DateTime? _endDate;
        public DateTime? EndDate
        {
            get { return _endDate; }
            set { SetWithNotify(value, ref _endDate); }
        }

        private int _startUser;
        public int StartUser
        {
            get { return _startUser; }
            set { SetWithNotify(value, ref _startUser); }
        }

        /// <summary>
        /// Creator has no backing field and is not stored, so assigning it skips SetWithNotify and
        /// the value is lost on reload.
        /// </summary>
        [NotMapped]
        public string Creator { get; set; }

        private int _status;
        public int Status
        {
            get { return _status; }
            set { SetWithNotify(value, ref _status); }
        }

        private bool _state;
        public bool State
        {
            get { return _state; }
            set { SetWithNotify(value, ref _state); }
        }

        private int _version;
        public int Version
        {
            get { return _version; }
            set { SetWithNotify(value, ref _version); }
        }

        private string _workFlowChart;
        public string WorkFlowChart
        {
            get { return _workFlowChart; }
            set { SetWithNotify(value, ref _workFlowChart); }
        }

        private int _startId;
        public int StartId
        {
            get { return _startId; }
            set { SetWithNotify(value, ref _startId); }
        }

        [NotMapped]
        public string Note { get; set; }

        /// <summary>
        /// This TemplateId is not mapped, whereas WorkFlowTaskEntity stores a TemplateId column of
        /// its own.
        /// </summary>
        [NotMapped]
        public int TemplateId { get; set; }

        [NotMapped]
        public int RecordId { get; set; }
        // Not in tb_sys_workflow_instance: list fields the instance queries fill
        [NotMapped]
        public int CreateUser { get; set; }
        [NotMapped]
        public string Workflow { get; set; }
        [NotMapped]
        public string Folder { get; set; }
        [NotMapped]
        public string DocName { get; set; }
        [NotMapped]
        public string LastTask { get; set; }
        [NotMapped]
        public string NextTask { get; set; }
        [NotMapped]
        public string EndUser { get; set; }
    }
}
