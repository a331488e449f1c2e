/*
 * Carries one user token's details (creation and expiry times, user identity, remote IP) as plain
 * settable properties with no behavior.
 */
using System;

namespace Renvevio.Resources {
    public class IdentityUserTokenResource {
        public string Id { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime ExpireDate { get; set; }
        public int EndPoint { get; set; }
        public int UserId { get; set; }
        public string LoginName { get; set; }
        public string UserName { get; set; }
        public string RemoteIp { get; set; }
        /// <summary>
        /// Set on its own; nothing here derives it from ExpireDate.
        /// </summary>
        public bool Expired { get; set; }
    }
}
