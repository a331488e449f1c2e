/*
 * Holds a sort order on one field of one sheet, keeping the names next to the ids.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.Resources
{
    public class StrategyChartSourceSortOrderResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int FieldId { get; set; }
        /// <summary>
        /// NotMapped tells Entity Framework to leave both name properties out of table mapping.
        /// </summary>
        [NotMapped]
        public string FieldName { get; set; }
        public int SheetId { get; set; }
        [NotMapped]
        public string SheetName { get; set; }
        public int OrderBy { get; set; }
    }

}
