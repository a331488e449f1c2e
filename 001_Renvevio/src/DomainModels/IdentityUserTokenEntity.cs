using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// The login of a user on one end point (EndPoint, a ClientEndType), kept until it expires.
    /// </summary>
    public class IdentityUserTokenEntity : NotificationEntityBase
    {
        public string Id { get; set; }
        public int UserId { get; set; }
        public int EndPoint { get; set; }
        public string LoginProvider { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string RemoteIp { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime Expires { get; set; }

        /// <summary>
        /// Expires under the name the account and monitor screens use.
        /// </summary>
        [NotMapped]
        public DateTime ExpireDate
        {
            get => Expires;
            set => Expires = value;
        }

        [NotMapped]
        public DateTime LoginAt
        {
            get => CreateDate;
            set => CreateDate = value;
        }

        [NotMapped]
        public string LoginIP
        {
            get => RemoteIp;
            set => RemoteIp = value;
        }

        [NotMapped]
        public string UserName { get; set; }

        [NotMapped]
        public string LoginName { get; set; }

        [NotMapped]
        public DateTime? LogoutAt { get; set; }

        [NotMapped]
        public string AuthenticationProperties { get; set; }
    }
}
