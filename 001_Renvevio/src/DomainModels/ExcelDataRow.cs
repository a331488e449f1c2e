/*
 * Wraps one spreadsheet row being loaded into a DataTable, together with its address, identifier,
 * column mapping and any parse error.
 */
using System.Collections.Generic;
using System.Data;

namespace Renvevio.DomainModels
{
    public class ExcelDataRow
    {
        public string Address { get; set; }

        public string Error { get; set; }

        public string ParseErrorCell { get; set; }

        public int Identifier { get; set; }

        public DataRow DataRow { get; private set; }

        public IReadOnlyDictionary<int, DataColumn> ColumnMapping { get; set; }

        public static ExcelDataRow Create(DataTable dataTable)
        {
            var result = new ExcelDataRow();
            // NewRow gives a row with the table's schema but does not add it to the table.
            result.DataRow = dataTable.NewRow();
            return result;
        }
    }
}
