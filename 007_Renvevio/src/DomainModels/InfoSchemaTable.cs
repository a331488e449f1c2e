/*
 * Holds one row of INFORMATION_SCHEMA.TABLES, as mapped by InfoSchemaTableConfig.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// One row of INFORMATION_SCHEMA.TABLES.
    /// </summary>
    internal class InfoSchemaTable
    {
        public string Catalog { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Holds TABLE_TYPE, read as non-Unicode text of at most 10 characters.
        /// </summary>
        public string Type { get; set; }
    }
}
