/*
 * Entity for a data specification that holds a special date, with DateType telling which kind; EF
 * Core maps its first six properties to columns.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Special-date data specification; DateType tells which kind of date it holds.
    /// </summary>
    public class DataSpecDatetimeEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public int DateType { get; set; }
        public int CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }

        /// <summary>
        /// Owner, Creator and SpecId are [NotMapped], so they are never read from or written to the
        /// table and exist only in memory.
        /// </summary>
        [NotMapped]
        public int Owner { get; set; }
        [NotMapped]
        public string Creator { get; set; }
        [NotMapped]
        public int SpecId { get; set; }
    }
}
