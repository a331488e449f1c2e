/*
 * Holds one row of information_schema.tables: where the table lives, its name and its kind.
 */
using System;

#nullable disable

namespace Renvevio.DomainModels
{
    internal class InfoSchemaTable
    {
        public string Catalog { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
