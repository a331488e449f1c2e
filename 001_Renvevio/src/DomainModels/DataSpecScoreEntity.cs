/*
 * Score specification record with Type 9, a name, a score type and the creator's id. Creator and
 * SpecId are not stored in the database.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class DataSpecScoreEntity : NotificationEntityBase
    {
        public int Type { get; set; } = 9;

        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        
        public int ScoreType { get; set; }
        public int CreateUser { get; set; }

        [NotMapped]
        public string? Creator { get; set; }
        public DateTime? CreateDate { get; set; }

        [NotMapped]
        public int SpecId { get; set; }
    }
}
