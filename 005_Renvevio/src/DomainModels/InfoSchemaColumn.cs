/*
 * Holds one row of information_schema.columns: where a column lives, its name and its position
 * Seq.
 */
#nullable disable

namespace Renvevio.DomainModels
{
    internal class InfoSchemaColumn
    {
        public string Catalog { get; set; }
        public string Schema { get; set; }
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public int Seq { get; set; }
    }
}
