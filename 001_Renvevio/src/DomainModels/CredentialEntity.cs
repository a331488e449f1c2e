/*
 * Holds a credential record: a string Id, the owning UserId, integer Type and Target codes, a
 * stored Hash, a creation time and an optional expiry, each assigned through SetWithNotify.
 */
using System;

namespace Renvevio.DomainModels
{
    public class CredentialEntity : NotificationEntityBase
    {
        /// <summary>
        /// Unlike most entities here, the key is a string rather than an integer.
        /// </summary>
        private string _id;
        private int _userId;
        private int _type;
        private int _target;
        private string _hash;
        private DateTime _createDate;
        /// <summary>
        /// CreateDate is non-nullable and defaults to DateTime.MinValue if never set, while
        /// ExpiredDate can be null; this class itself never checks expiry.
        /// </summary>
        private DateTime? _expiredDate;

        public string Id
        {
            get => _id;
            set => SetWithNotify(value, ref _id);
        }

        public int UserId
        {
            get => _userId;
            set => SetWithNotify(value, ref _userId);
        }

        public int Type
        {
            get => _type;
            set => SetWithNotify(value, ref _type);
        }

        public int Target
        {
            get => _target;
            set => SetWithNotify(value, ref _target);
        }

        public string Hash
        {
            get => _hash;
            set => SetWithNotify(value, ref _hash);
        }

        public DateTime CreateDate
        {
            get => _createDate;
            set => SetWithNotify(value, ref _createDate);
        }

        public DateTime? ExpiredDate
        {
            get => _expiredDate;
            set => SetWithNotify(value, ref _expiredDate);
        }
    }
}
