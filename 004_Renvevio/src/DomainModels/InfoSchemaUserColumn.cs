/*
 * Shape of one USER_TAB_COLUMNS row: the owning table, the column name and its COLUMN_ID.
 */
namespace Renvevio.DomainModels
{
    internal class InfoSchemaUserColumn
    {
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public int Seq { get; set; }
    }
}
