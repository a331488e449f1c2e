/*
 * One sort entry for a chart source, naming a field and its sheet by id and name, with an integer
 * SortOrder.
 */
namespace Renvevio.DomainModels
{
    public class StrategyChartSourceSortOrderEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int FieldId { get; set; }
        public string FieldName { get; set; }
        public int SheetId { get; set; }
        public string SheetName { get; set; }
        public int SortOrder { get; set; }
    }
}
