using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class DataSpecSwitchEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// New instances start with Type 5; EF overwrites it when loading a stored row.
        /// </summary>
        public int Type { get; set; } = 5;
        public bool State { get; set; }
        public bool ShowLabel { get; set; }
        public string CloseValue { get; set; }
        public string OpenValue { get; set; }
        public int Theme { get; set; }
        public bool Default { get; set; }
        public int CreateUser { get; set; }
        /// <summary>
        /// Creator and SpecId are not stored in this entity's table and must be filled by the
        /// caller after loading.
        /// </summary>
        [NotMapped]
        public string Creator { get; set; }
        public DateTime? CreateDate { get; set; }
        [NotMapped]
        public int SpecId { get; set; }

        /// <summary>
        /// Filled only in the list of template fields that use the specification: the
        /// specification id, the field's rule id and (TableName) the sheet name. Not stored.
        /// </summary>
        [NotMapped]
        public int LogId { get; set; }
        [NotMapped]
        public int FieldId { get; set; }
        [NotMapped]
        public string TableName { get; set; }
    }
}
