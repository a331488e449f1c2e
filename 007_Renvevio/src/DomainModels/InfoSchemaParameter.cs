namespace Renvevio.DomainModels
{
    /// <summary>
    /// One row of INFORMATION_SCHEMA.PARAMETERS.
    /// </summary>
    internal class InfoSchemaParameter
    {
        public string SpecificName { get; set; }
        public string ParameterName { get; set; }
        /// <summary>
        /// IN, OUT or INOUT.
        /// </summary>
        public string ParameterMode { get; set; }
        public string DataType { get; set; }
        /// <summary>
        /// An int column, read as text for StoredProcedureParamEntity.Length.
        /// </summary>
        public string CharacterMaximumLength { get; set; }
        public int OrdinalPosition { get; set; }
        /// <summary>
        /// Name of the user-defined (table) type of the parameter.
        /// </summary>
        public string Udt_Name { get; set; }
    }
}
