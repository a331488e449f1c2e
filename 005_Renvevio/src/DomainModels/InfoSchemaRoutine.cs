/*
 * Holds one row of information_schema.routines: the routine's catalog, schema, name, kind and
 * specific name.
 */
using System;

#nullable disable

namespace Renvevio.DomainModels
{
    internal class InfoSchemaRoutine
    {
        public string Catalog { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string SpecificName { get; set; }
    }
}
