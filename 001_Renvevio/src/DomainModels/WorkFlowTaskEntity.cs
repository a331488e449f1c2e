/*
 * Holds one task row. Each stored property sends its setter through the inherited SetWithNotify,
 * with the backing field passed by reference. Creator, Handler, IsUrge and WorkFlowInstance are
 * unmapped auto-properties that skip that call and keep null or false until a caller sets them.
 * Links to other records split by type: InstanceId, PrevId and NextId are strings like the task's
 * own Id, while WorkFlowId and ActivityId are ints matching the int Ids of WorkFlowEntity and
 * WorkFlowActivityEntity. WorkFlowTaskLogEntity repeats several of these fields per log row.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class WorkFlowTaskEntity : NotificationEntityBase
    {
        /// <summary>
        /// A string key, the same type as WorkFlowTaskLogEntity.TaskId and as this class's PrevId
        /// and NextId.
        /// </summary>
        private string _id;
        public string Id
        {
            get { return _id; }
            set { SetWithNotify(value, ref _id); }
        }

        private int _type;
        public int Type
        {
            get { return _type; }
            set { SetWithNotify(value, ref _type); }
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set { SetWithNotify(value, ref _name); }
        }

        private string _instanceId;
        public string InstanceId
        {
            get { return _instanceId; }
            set { SetWithNotify(value, ref _instanceId); }
        }

        private int _workFlowId;
        public int WorkFlowId
        {
            get { return _workFlowId; }
            set { SetWithNotify(value, ref _workFlowId); }
        }

        private int _activityId;
        public int ActivityId
        {
            get { return _activityId; }
            set { SetWithNotify(value, ref _activityId); }
        }

        /// <summary>
        /// ActivityType is stored on the task itself, so it is a separate copy from the Type of the
        /// activity named by ActivityId, and nothing here re-reads that activity.
        /// </summary>
        private int _activityType;
        public int ActivityType
        {
            get { return _activityType; }
            set { SetWithNotify(value, ref _activityType); }
        }

        private int _state;
        public int State
        {
            get { return _state; }
            set { SetWithNotify(value, ref _state); }
        }

        /// <summary>
        /// ExecUser is a string, while CreateUser and DealUser are ints, so it can hold any text,
        /// and nothing in this class parses it.
        /// </summary>
        private string _execUser;
        public string ExecUser
        {
            get { return _execUser; }
            set { SetWithNotify(value, ref _execUser); }
        }

        private int _createUser;
        public int CreateUser
        {
            get { return _createUser; }
            set { SetWithNotify(value, ref _createUser); }
        }

        [NotMapped]
        public string Creator { get; set; }

        /// <summary>
        /// CreateDate is not nullable and defaults to DateTime.MinValue, whereas DealDate and
        /// SubmitDate are nullable and stay null until set.
        /// </summary>
        private DateTime _createDate;
        public DateTime CreateDate
        {
            get { return _createDate; }
            set { SetWithNotify(value, ref _createDate); }
        }

        private DateTime? _dealDate;
        public DateTime? DealDate
        {
            get { return _dealDate; }
            set { SetWithNotify(value, ref _dealDate); }
        }

        /// <summary>
        /// The int is not nullable, so DealUser reads 0 when never set, and the Handler value
        /// beside it is not stored.
        /// </summary>
        private int _dealUser;
        public int DealUser
        {
            get { return _dealUser; }
            set { SetWithNotify(value, ref _dealUser); }
        }

        [NotMapped]
        public string Handler { get; set; }

        private DateTime? _submitDate;
        public DateTime? SubmitDate
        {
            get { return _submitDate; }
            set { SetWithNotify(value, ref _submitDate); }
        }

        private int _templateId;
        public int TemplateId
        {
            get { return _templateId; }
            set { SetWithNotify(value, ref _templateId); }
        }

        private int _reportId;
        public int ReportId
        {
            get { return _reportId; }
            set { SetWithNotify(value, ref _reportId); }
        }

        /// <summary>
        /// ForkTemplateId and ForkReportId are nullable, unlike TemplateId and ReportId, so null
        /// stays distinct from a stored 0.
        /// </summary>
        private int? _forkTemplateId;
        public int? ForkTemplateId
        {
            get { return _forkTemplateId; }
            set { SetWithNotify(value, ref _forkTemplateId); }
        }

        private int? _forkReportId;
        public int? ForkReportId
        {
            get { return _forkReportId; }
            set { SetWithNotify(value, ref _forkReportId); }
        }

        private string _note;
        public string Note
        {
            get { return _note; }
            set { SetWithNotify(value, ref _note); }
        }

        private string _prevId;
        public string PrevId
        {
            get { return _prevId; }
            set { SetWithNotify(value, ref _prevId); }
        }

        private string _nextId;
        public string NextId
        {
            get { return _nextId; }
            set { SetWithNotify(value, ref _nextId); }
        }

        /// <summary>
        /// Lock, ReDo, Cancel, Back and BatchSubmit are per-task booleans. ReDo, Cancel, Back and
        /// BatchSubmit share names with flags on WorkFlowActivityEntity, but nothing here copies
        /// them from the activity.
        /// </summary>
        private bool _lock;
        public bool Lock
        {
            get { return _lock; }
            set { SetWithNotify(value, ref _lock); }
        }

        private bool _redo;
        public bool ReDo
        {
            get { return _redo; }
            set { SetWithNotify(value, ref _redo); }
        }

        private bool _cancel;
        public bool Cancel
        {
            get { return _cancel; }
            set { SetWithNotify(value, ref _cancel); }
        }

        private bool _back;
        public bool Back
        {
            get { return _back; }
            set { SetWithNotify(value, ref _back); }
        }

        private bool _batchSubmit;
        public bool BatchSubmit
        {
            get { return _batchSubmit; }
            set { SetWithNotify(value, ref _batchSubmit); }
        }

        /// <summary>
        /// Message here is a bool, while WorkFlowDirectionEntity.Message is a string, so values
        /// cannot move between them without conversion.
        /// </summary>
        private bool _message;
        public bool Message
        {
            get { return _message; }
            set { SetWithNotify(value, ref _message); }
        }

        private bool _backMsg;
        public bool BackMsg
        {
            get { return _backMsg; }
            set { SetWithNotify(value, ref _backMsg); }
        }

        private bool _backStart;
        public bool BackStart
        {
            get { return _backStart; }
            set { SetWithNotify(value, ref _backStart); }
        }

        /// <summary>
        /// AlertDay, DeadDay and AlertUnit are plain ints with no range check, named like the
        /// fields on WorkFlowActivityEntity. LastPrompt and LastUrge below are nullable and stay
        /// null until set.
        /// </summary>
        private int _alertDay;
        public int AlertDay
        {
            get { return _alertDay; }
            set { SetWithNotify(value, ref _alertDay); }
        }

        private int _deadDay;
        public int DeadDay
        {
            get { return _deadDay; }
            set { SetWithNotify(value, ref _deadDay); }
        }

        private int _alertUnit;
        public int AlertUnit
        {
            get { return _alertUnit; }
            set { SetWithNotify(value, ref _alertUnit); }
        }

        private DateTime? _lastPrompt;
        public DateTime? LastPrompt
        {
            get { return _lastPrompt; }
            set { SetWithNotify(value, ref _lastPrompt); }
        }

        private DateTime? _lastUrge;
        public DateTime? LastUrge
        {
            get { return _lastUrge; }
            set { SetWithNotify(value, ref _lastUrge); }
        }

        /// <summary>
        /// IsUrge is not stored, unlike IsExpired below, so it resets to false on every reload,
        /// whereas WorkFlowActivityEntity keeps a stored IsUrge.
        /// </summary>
        [NotMapped]
        public bool IsUrge { get; set; }

        private bool _isExpired;
        public bool IsExpired
        {
            get { return _isExpired; }
            set { SetWithNotify(value, ref _isExpired); }
        }

        private int _flowEnd;
        public int FlowEnd
        {
            get { return _flowEnd; }
            set { SetWithNotify(value, ref _flowEnd); }
        }

        /// <summary>
        /// Not stored; the instance of the task when the caller has attached it.
        /// </summary>
        [NotMapped]
        public WorkFlowInstanceEntity WorkFlowInstance { get; set; }
    }
}
