/*
 * Holds one row of information_schema.views: where the view lives, its name and its SQL
 * definition.
 */
#nullable disable

namespace Renvevio.DomainModels
{
    internal class InfoSchemaView
    {
        public string Catalog { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        public string Definition { get; set; }
    }
}
