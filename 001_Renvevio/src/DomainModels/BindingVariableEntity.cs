/*
 * Holds one variable row through ten properties, each backed by a private field and assigned only
 * through the inherited SetWithNotify, so every change to this entity passes through the base
 * class; there is no other logic here.
 */
using System;

namespace Renvevio.DomainModels
{
    public class BindingVariableEntity : NotificationEntityBase
    {
        private long _id;
        private long _owner;
        private int _seq;
        private string _name;
        private int? _fromField;
        private string _expression;
        private long? _destParam;
        private string _destName;
        private string _value;
        private DateTime? _expireDate;

        public long Id
        {
            get => _id;
            set => SetWithNotify(value, ref _id);
        }

        public long Owner
        {
            get => _owner;
            set => SetWithNotify(value, ref _owner);
        }

        public int Seq
        {
            get => _seq;
            set => SetWithNotify(value, ref _seq);
        }

        public string Name
        {
            get => _name;
            set => SetWithNotify(value, ref _name);
        }

        /// <summary>
        /// FromField and DestParam are nullable, so null is a separate state from 0, whereas Id,
        /// Owner and Seq start at 0 when never set.
        /// </summary>
        public int? FromField
        {
            get => _fromField;
            set => SetWithNotify(value, ref _fromField);
        }


        public string Expression
        {
            get => _expression;
            set => SetWithNotify(value, ref _expression);
        }

        public long? DestParam
        {
            get => _destParam;
            set => SetWithNotify(value, ref _destParam);
        }

        public string DestName
        {
            get => _destName;
            set => SetWithNotify(value, ref _destName);
        }

        /// <summary>
        /// Value is kept as text whatever it holds; any conversion to another type happens outside
        /// this class.
        /// </summary>
        public string Value
        {
            get => _value;
            set => SetWithNotify(value, ref _value);
        }

        /// <summary>
        /// ExpireDate starts null on a new instance, and nothing in this class compares it with the
        /// current time.
        /// </summary>
        public DateTime? ExpireDate
        {
            get => _expireDate;
            set => SetWithNotify(value, ref _expireDate);
        }
    }
}
