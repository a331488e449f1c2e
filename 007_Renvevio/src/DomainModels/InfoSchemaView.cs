/*
 * Holds one row of INFORMATION_SCHEMA.VIEWS, as mapped by InfoSchemaViewConfig.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// One row of INFORMATION_SCHEMA.VIEWS.
    /// </summary>
    internal class InfoSchemaView
    {
        public string Catalog { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Holds VIEW_DEFINITION, mapped with length 4000.
        /// </summary>
        public string Definition { get; set; }
    }
}
