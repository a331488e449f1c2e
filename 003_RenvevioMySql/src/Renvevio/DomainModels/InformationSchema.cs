/*
 * Plain property bags for rows read from MySQL information_schema tables: columns, routine
 * parameters, routines, tables and views. Each one carries catalog, schema and name fields, plus
 * the extra values its table needs, such as a view definition or a parameter type and length. They
 * hold no logic of their own.
 */
namespace Renvevio.DomainModels
{
    /// https://dev.mysql.com/doc/refman/5.7/en/information-schema-columns-table.html
    internal class InfoSchemaColumn
    {
        public string Catalog { set; get; }
        public string Schema { set; get; }
        public string TableName { set; get; }
        public string ColumnName { set; get; }

        public int Seq { set; get; }

    }


    /// https://dev.mysql.com/doc/refman/5.7/en/information-schema-parameters-table.html
    internal class InfoSchemaParameter
    {
        public string Catalog { set; get; }
        public string Schema { set; get; }
        public string Name { set; get; }
        public string ParameterName { set; get; }
        /// <summary>
        /// Held as a long, so a length beyond the int range still fits.
        /// </summary>
        public long Length { set; get; }
        public int Seq { set; get; }
        public string Type { set; get; }
    }

    /// https://dev.mysql.com/doc/refman/5.7/en/information-schema-routines-table.html
    /// TYPE: PROCEDURE FUNCTION
    internal class InfoSchemaRoutine
    {
        public string Catalog { set; get; }
        public string Schema { set; get; }
        public string Name { set; get; }
        public string Type { set; get; }
    }

    /// https://dev.mysql.com/doc/refman/5.7/en/information-schema-tables-table.html
    internal class InfoSchemaTable
    {
        public string Catalog { set; get; }
        public string Schema { set; get; }
        public string Name { set; get; }
        public string Type { set; get; }
    }

    /// https://dev.mysql.com/doc/refman/5.7/en/information-schema-views-table.html
    internal class InfoSchemaView
    {
        public string Catalog { set; get; }
        public string Schema { set; get; }
        public string Name { set; get; }
        public string Definition { set; get; }
    }
}
