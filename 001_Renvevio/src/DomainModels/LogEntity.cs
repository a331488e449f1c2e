/*
 * Records one operation log row with user, time, address, operation, description and the affected
 * object's type, id and name. The unmapped State, WhenOccurred, Application and Platform values
 * are extra data held in memory only.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class LogEntity : NotificationEntityBase
    {
        #region 数据库字段

        /// <summary>
        /// A string key that the caller must supply; nothing here generates it.
        /// </summary>
        public String Id { get; set; }

        public int UserId { get; set; }

        public String UserName { get; set; }

        public DateTime LogDateTime { get; set; }


        public String Address { get; set; }

        public String Operation { get; set; }

        public String Description { get; set; }

        /// <summary>
        /// ObjectType and ObjectId are non-nullable ints, so a log with no target object reads as 0
        /// for both.
        /// </summary>
        public int ObjectType { get; set; }

        public int ObjectId { get; set; }

        public String ObjectName { get; set; }


        #endregion
        // Not in tb_sys_log: set by the organization import, kept in memory only
        [NotMapped]
        public bool State { get; set; }
        [NotMapped]
        public int WhenOccurred { get; set; }
        [NotMapped]
        public int Application { get; set; }
        [NotMapped]
        public ClientEndType Platform { get; set; }
    }
}
