/*
 * Holds one serial-set record as a mutable entity. Every property setter passes the new value and
 * a reference to its backing field to SetWithNotify, which is inherited from
 * NotificationEntityBase; the setter does not assign the field itself. Getters return the backing
 * field unchanged. The record holds a string Id, owner and user ids, optional record, template and
 * field ids, a sequence number, periodic and serial code strings, optional create, expiry and
 * update timestamps, and integer reuse type, state and version values.
 */
using System;

namespace Renvevio.DomainModels
{
    public class DataSpecSerialSetEntity : NotificationEntityBase
    {
        /// <summary>
        /// In the code shown, these backing fields are written only through the setters below, so
        /// code that assigns a field directly skips SetWithNotify.
        /// </summary>
        private string _id;
        private int _owner;
        private int _userId;
        /// <summary>
        /// The nullable ids and dates let a record have no record, template or field link, or no
        /// timestamp, while the non-nullable int fields start at 0.
        /// </summary>
        private int? _recordId;
        private int? _templateId;
        private int? _fieldId;
        private int _seq;
        private string _periodicCode;
        private string _serialCode;
        private DateTime? _createDate;
        private DateTime? _expiredDate;
        private int _reuseType;
        private int _state;
        private DateTime? _updateDate;
        private int _version;

        public string Id
        {
            get => _id;
            set => SetWithNotify(value, ref _id);
        }

        public int Owner
        {
            get => _owner;
            set => SetWithNotify(value, ref _owner);
        }

        public int UserId
        {
            get => _userId;
            set => SetWithNotify(value, ref _userId);
        }

        public int? RecordId
        {
            get => _recordId;
            set => SetWithNotify(value, ref _recordId);
        }

        public int? TemplateId
        {
            get => _templateId;
            set => SetWithNotify(value, ref _templateId);
        }

        public int? FieldId
        {
            get => _fieldId;
            set => SetWithNotify(value, ref _fieldId);
        }

        public int Seq
        {
            get => _seq;
            set => SetWithNotify(value, ref _seq);
        }

        public string PeriodicCode
        {
            get => _periodicCode;
            set => SetWithNotify(value, ref _periodicCode);
        }

        public string SerialCode
        {
            get => _serialCode;
            set => SetWithNotify(value, ref _serialCode);
        }

        public DateTime? CreateDate
        {
            get => _createDate;
            set => SetWithNotify(value, ref _createDate);
        }

        public DateTime? ExpiredDate
        {
            get => _expiredDate;
            set => SetWithNotify(value, ref _expiredDate);
        }

        public int ReuseType
        {
            get => _reuseType;
            set => SetWithNotify(value, ref _reuseType);
        }

        public int State
        {
            get => _state;
            set => SetWithNotify(value, ref _state);
        }

        /// <summary>
        /// UpateDate is the property over _updateDate, and callers must use this spelling.
        /// </summary>
        public DateTime? UpateDate
        {
            get => _updateDate;
            set => SetWithNotify(value, ref _updateDate);
        }

        public int Version
        {
            get => _version;
            set => SetWithNotify(value, ref _version);
        }
    }
}
