/*
 * Holds one row of information_schema.parameters: the routine it belongs to and the parameter's
 * name, position, data type and character length.
 */
using System;

#nullable disable

namespace Renvevio.DomainModels
{
    internal class InfoSchemaParameter
    {
        public string Catalog { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        public string ParameterName { get; set; }
        public long? Length { get; set; }
        public int Seq { get; set; }
        public string Type { get; set; }
    }
}
