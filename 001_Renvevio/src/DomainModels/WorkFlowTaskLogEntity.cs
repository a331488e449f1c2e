/*
 * Holds one log row for a task. Each stored property setter goes through the inherited
 * SetWithNotify with its backing field by reference, and Handler is the only unmapped member,
 * skipping that call. TaskId and InstanceId are strings, the same type as the Id of
 * WorkFlowTaskEntity and WorkFlowInstanceEntity.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class WorkFlowTaskLogEntity : NotificationEntityBase
    {
        private string _id;
        public string Id
        {
            get { return _id; }
            set { SetWithNotify(value, ref _id); }
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set { SetWithNotify(value, ref _name); }
        }

        private string _taskId;
        public string TaskId
        {
            get { return _taskId; }
            set { SetWithNotify(value, ref _taskId); }
        }

        private string _instanceId;
        public string InstanceId
        {
            get { return _instanceId; }
            set { SetWithNotify(value, ref _instanceId); }
        }

        private int _activityId;
        public int ActivityId
        {
            get { return _activityId; }
            set { SetWithNotify(value, ref _activityId); }
        }

        /// <summary>
        /// Nullable here although WorkFlowTaskEntity.ReportId is a plain int, so copying a task's
        /// value in converts implicitly, while copying back needs a null check.
        /// </summary>
        private int? _reportId;
        public int? ReportId
        {
            get { return _reportId; }
            set { SetWithNotify(value, ref _reportId); }
        }

        private DateTime? _submitDate;
        public DateTime? SubmitDate
        {
            get { return _submitDate; }
            set { SetWithNotify(value, ref _submitDate); }
        }

        /// <summary>
        /// A short, range -32768 to 32767, while WorkFlowActivityEntity.DealType is an int, so
        /// assigning that int needs an explicit cast. In an unchecked context that cast wraps a
        /// value such as 40000 to -25536.
        /// </summary>
        private short _dealType;
        public short DealType
        {
            get { return _dealType; }
            set { SetWithNotify(value, ref _dealType); }
        }

        private int _dealUser;
        public int DealUser
        {
            get { return _dealUser; }
            set { SetWithNotify(value, ref _dealUser); }
        }

        [NotMapped]
        public string Handler { get; set; }

        private DateTime? _dealDate;
        public DateTime? DealDate
        {
            get { return _dealDate; }
            set { SetWithNotify(value, ref _dealDate); }
        }

        private string _description;
        public string Description
        {
            get { return _description; }
            set { SetWithNotify(value, ref _description); }
        }

        /// <summary>
        /// SubmissionOpinion and OpinionNote are free strings, and this class sets no length limit
        /// on them.
        /// </summary>
        private string _submissionOpinion;
        public string SubmissionOpinion
        {
            get { return _submissionOpinion; }
            set { SetWithNotify(value, ref _submissionOpinion); }
        }

        private string _opinionNote;
        public string OpinionNote
        {
            get { return _opinionNote; }
            set { SetWithNotify(value, ref _opinionNote); }
        }
    }
}
