/*
 * Shape of one USER_ARGUMENTS row: a procedure argument's name, position, data type and length.
 */
using System;

namespace Renvevio.DomainModels
{
    internal class InfoSchemaUserArgument
    {
        public string Name { get; set; }
        public string ParameterName { get; set; }
        public long Length { get; set; }
        public int Seq { get; set; }
        public string Type { get; set; }
    }
}
