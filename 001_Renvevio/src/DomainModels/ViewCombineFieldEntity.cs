using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// One output column of a combined view.
    /// </summary>
    public class ViewCombineFieldEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int Seq { get; set; }
        public int? OrderBy { get; set; }

        /// <summary>
        /// Alias given to the column in the built query; not stored.
        /// </summary>
        [NotMapped]
        public string Column { get; set; }

        [NotMapped]
        public int RowState { get; set; } = 2;
    }
}
