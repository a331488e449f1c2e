/*
 * Holds a column's catalog, schema, table and column name, plus an integer order, in plain
 * settable properties.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// One row of INFORMATION_SCHEMA.COLUMNS.
    /// </summary>
    internal class InfoSchemaColumn
    {
        public string Catalog { get; set; }
        public string Schema { get; set; }
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public int Seq { get; set; }
    }
}
