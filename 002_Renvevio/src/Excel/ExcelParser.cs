/*
 * Reads Excel workbooks through EPPlus into DataTable-backed rows keyed by sheet definition, and
 * writes failing rows back out as an error workbook. Both ParseImport overloads open the stream as
 * an ExcelPackage, match the header row to the sheet's field definitions by trimmed name, build a
 * typed DataTable from the matched fields, and convert each later row cell by cell through the
 * delegates bundled in ParserFactory. A failure comes back as a localized message in the tuple's
 * first item with null data, not as an exception. GenerateError takes a result map and writes
 * master rows carrying an Error, plus detail rows with the same identifiers, to a timestamped
 * file.
 */
using Microsoft.Extensions.Logging;
using OfficeOpenXml;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Renvevio.Interfaces;
using Renvevio.DomainModels;
using System;
using System.IO;
using Renvevio.Localization;
using System.Threading.Tasks;

namespace Renvevio.Excel
{
    public class ExcelParser : IExcelParser
    {
        /// <summary>
        /// Keeps the logger for diagnostics and the localizer that builds every user-facing error
        /// message returned by the parse methods.
        /// </summary>
        public ExcelParser(ILogger logger, IStringLocalizer stringLocalizer)
        {
            _logger = logger;
            _stringLocalizer = stringLocalizer;
        }
        /// <summary>
        /// Parses the first worksheet against one sheet definition. On success it returns (null,
        /// map with that single sheet); on any failure it returns (localized message, null).
        /// </summary>
        public (object, IDictionary<DataSheetEntity, IList<ExcelDataRow>>) ParseImport(DataSheetEntity sheetEntity, Stream stream)
        {
            ExcelPackage excelPackage = null;
            // Opening is done outside the using block so a stream that is not a valid package can
            // be reported as a message instead of escaping as an exception.
            try
            {
                excelPackage = new ExcelPackage(stream);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Parse stream to excel failure");
                return (_stringLocalizer.GetString(MessageId.ParseToExcelFailure), null);
            }

            ParserFactory parserFactory = ParserFactory.Create();
            using (excelPackage)
            {
                // Only the first worksheet is read; its name is not compared with the sheet
                // definition.
                var worksheet = excelPackage.Workbook.Worksheets.FirstOrDefault();
                if (worksheet == null)
                {
                    _logger.LogError("Workbook is empty");
                    return (_stringLocalizer.GetString(MessageId.WorkbookEmpty), null);
                }

                // Dimension is null when the worksheet holds no cells, which is reported with the
                // same message as a workbook with no sheets.
                var dimension = worksheet.Dimension;
                if (dimension == null)
                {
                    _logger.LogError("Worksheet is empty");
                    return (_stringLocalizer.GetString(MessageId.WorkbookEmpty), null);
                }
                var topLeft = dimension.Start;
                var bottomRight = dimension.End;
                var cells = worksheet.Cells;

                // Offsets start at 0, so the header is read from the first used column onward, one
                // cell per defined field; for fields [A,B,C] with the range starting at column 2,
                // the header cells are columns 2, 3 and 4.
                var columns = Enumerable.Range(0, sheetEntity.Children.Count);
                var headerCells = columns.Select(e => cells[topLeft.Row, topLeft.Column + e]);
                var fieldMapping = parserFactory.HeaderParser(headerCells, sheetEntity.Children);

                // A shorter mapping means at least one defined field had no matching header,
                // because ParseHeaderRow maps each field at most once.
                if (fieldMapping.Count < sheetEntity.Children.Count)
                {
                    // The missing fields are those whose Id matches no mapped field, listed as
                    // "[Name]" entries joined by commas for the message.
                    var diffFields = sheetEntity.Children.Except(fieldMapping.Values, Equality<DataFieldEntity>.CreateComparer(e => e.Id));
                    var missing = string.Join(',', diffFields.Select(e => $"[{e.Name}]"));

                    _logger.LogError("Worksheet {0} header mismatch, expected {0} column, provided {1}",
                        worksheet.Name, sheetEntity.Children.Count, fieldMapping.Count
                    );
                    return (_stringLocalizer.GetString(MessageId.WorksheetHeaderMismatch, worksheet.Name, sheetEntity.Children.Count, missing), null);
                }

                int identifier = 0;
                var parsedDatas = new List<ExcelDataRow>();
                // The table only has columns for mapped fields of a known base type, and
                // columnMapping links each field Id to its DataColumn.
                var (dataTable, columnMapping) = CreateTable(fieldMapping.Values);
                // Every row is created from the same table, so each row's DataRow has that table's
                // schema and can be added to it.
                Func<ExcelDataRow> rowFactory = () => ExcelDataRow.Create(dataTable);

                // Data starts on the row after the header and runs to the last used row; a sheet
                // with only a header yields an empty list.
                for (int row = topLeft.Row + 1; row <= bottomRight.Row; row++)
                {
                    var parsedData = ParseDataRow(columns.Select(e => cells[row, topLeft.Column + e]), fieldMapping, columnMapping, rowFactory, parserFactory);

                    // The mapping is attached before the error check so that every returned row
                    // can be looked up by field Id later, as ExportError does.
                    parsedData.ColumnMapping = columnMapping;
                    // The first row that fails stops the whole import; rows already parsed are
                    // discarded.
                    if (parsedData.Error != null)
                    {
                        _logger.LogError("Parse data row error");
                        return (parsedData.Error, null);
                    }
                    dataTable.Rows.Add(parsedData.DataRow);
                    parsedDatas.Add(parsedData);
                    // Identifiers here are positions counted from 0 in read order, not values
                    // taken from the sheet.
                    parsedData.Identifier = identifier++;
                }

                var dict = new Dictionary<DataSheetEntity, IList<ExcelDataRow>>
                {
                    [sheetEntity] = parsedDatas
                };
                return (null, dict);
            }
        }
        /// <summary>
        /// Parses a master sheet and its detail sheets from one workbook, matching worksheets to
        /// definitions by exact name. Each sheet's first used column must hold an integer row
        /// identifier and the field columns follow it.
        /// </summary>
        public (object, IDictionary<DataSheetEntity, IList<ExcelDataRow>>) ParseImport(IList<DataSheetEntity> dataSheets, Stream stream)
        {
            ExcelPackage excelPackage = null;
            try
            {
                excelPackage = new ExcelPackage(stream);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Parse stream to excel failure");
                return (_stringLocalizer.GetString(MessageId.ParseToExcelFailure), null);
            }

            ParserFactory parserFactory = ParserFactory.Create();
            using (excelPackage)
            {
                // Only the first definition typed Master is used; it is put ahead of all Detail
                // definitions so a missing master aborts before any detail is read.
                var masterSheetEntity = dataSheets.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);
                // Definitions that are neither Master nor Detail are never visited and do not
                // appear in the result.
                var parsedDataFactoryDict = new Dictionary<DataSheetEntity, IList<ExcelDataRow>>(dataSheets.Count);

                foreach (var sheet in dataSheets.Where(e => e.Type == (int)DataSheetType.Detail).Prepend(masterSheetEntity))
                {
                    var worksheet = excelPackage.Workbook.Worksheets.FirstOrDefault(e => e.Name == sheet.Name);
                    if (worksheet == null || worksheet.Dimension == null)
                    {
                        // A missing or empty master is fatal, while a missing or empty detail
                        // sheet is skipped and left out of the result map.
                        if (sheet == masterSheetEntity)
                        {
                            _logger.LogError("Master worksheet missing");
                            return (_stringLocalizer.GetString(MessageId.WorksheetMainMissing, masterSheetEntity.Name), null);
                        }
                        continue;
                    }

                    var dimension = worksheet.Dimension;
                    var topLeft = dimension.Start;
                    var bottomRight = dimension.End;

                    // Offsets start at 1 here, leaving the first used column for the identifier;
                    // with the range starting at column A and three fields, headers are read from
                    // B, C and D.
                    var columns = Enumerable.Range(1, sheet.Children.Count);
                    var headerCells = columns.Select(e => worksheet.Cells[topLeft.Row, topLeft.Column + e]);
                    var fieldMapping = parserFactory.HeaderParser(headerCells, sheet.Children);

                    if (fieldMapping.Count < sheet.Children.Count)
                    {
                        var diffFields = sheet.Children.Except(fieldMapping.Values, Equality<DataFieldEntity>.CreateComparer(e => e.Id));
                        var missing = string.Join(',', diffFields.Select(e => $"[{e.Name}]"));

                        _logger.LogError("Worksheet {0} header mismatch, expected {0} column, provided {1}",
                            worksheet.Name, sheet.Children.Count, fieldMapping.Count
                        );
                        return (_stringLocalizer.GetString(MessageId.WorksheetHeaderMismatch, worksheet.Name, sheet.Children.Count, missing), null);
                    }

                    // ParseDataTable returns rows sorted by identifier, or the first error met.
                    var (error, parsedDatas) = ParseDataTable(worksheet, columns, fieldMapping, parserFactory);

                    if (error != null)
                    {
                        _logger.LogError("Parse worksheet data error, {0}", error);
                        return (error, null);
                    }
                    else if (sheet == masterSheetEntity)
                    {
                        var hashs = new HashSet<int>(parsedDatas.Count);
                        // HashSet.Add returns false on a repeat, so this finds the second row
                        // carrying an identifier already seen; for identifiers 1, 2, 2 it returns
                        // the second row with 2.
                        var dup = parsedDatas.FirstOrDefault(e => !hashs.Add(e.Identifier));

                        if (dup != null)
                        {
                            _logger.LogError("Parse main worksheet row identifier conflicted");
                            return (_stringLocalizer.GetString(MessageId.ParseCellIdentifierConflict, dup.Address, dup.Identifier), null);
                        }
                    }
                    parsedDataFactoryDict[sheet] = parsedDatas;
                }
                return (null, parsedDataFactoryDict);
            }
        }
        /// <summary>
        /// Builds an error workbook only when the map has a Master definition and at least one of
        /// its rows has an Error, returning the file name or null otherwise. The work is
        /// synchronous; the await on a completed task only satisfies the async signature.
        /// </summary>
        public async Task<string> GenerateError(IDictionary<DataSheetEntity, IList<ExcelDataRow>> data)
        {
            var master = data.Where(e => e.Key.Type == (int)DataSheetType.Master).FirstOrDefault();
            if (master.Key == null)
            {
                return null;
            }
            await Task.CompletedTask;
            if (master.Value.Count > 0 && master.Value.Any(e => e.Error != null))
            {
                DateTime now = DateTime.Now;
                // The name carries the local time to the second, e.g.
                // renvevio_import_error_20240131235959.xlsx, and the file goes in a "log" folder
                // under the current directory while only the bare name is returned.
                string filename = $"renvevio_import_error_{now:yyyyMMddHHmmss}.xlsx";
                var fileInfo = new FileInfo($"{Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "log", filename))}");

                using (var stream = fileInfo.OpenWrite())
                using (var excelPackage = new ExcelPackage(stream))
                {
                    var sheet = excelPackage.Workbook.Worksheets.Add(master.Key.Name);
                    // The layout comes from the first master row's column mapping, which every row
                    // of a sheet shares because they are built from one table.
                    var header = GenerateHeader(sheet, master.Key, master.Value.First());
                    ExportError(sheet, master.Value.Where(e => e.Error != null), header);

                    // Identifiers of failing master rows select which detail rows are copied, so
                    // each error sheet shows only the records tied to a failed master row.
                    var hashset = master.Value.Where(e => e.Error != null).Select(e => e.Identifier).ToHashSet();
                    foreach (var (sheetEntity, rows) in data)
                    {
                        // Detail sheets are matched by Id rather than reference, and empty detail
                        // lists add no worksheet.
                        if (sheetEntity.Id != master.Key.Id &&  rows.Count != 0)
                        {
                            var subsheets = excelPackage.Workbook.Worksheets.Add(sheetEntity.Name);
                            header = GenerateHeader(subsheets, sheetEntity, rows.First());
                            ExportError(subsheets, rows.Where(e => hashset.Contains(e.Identifier)), header);
                            subsheets.Cells.AutoFitColumns();
                        }
                    }
                    sheet.Cells.AutoFitColumns();
                    excelPackage.Save();
                    return filename;
                }
            }
            return null;
        }
        /// <summary>
        /// Writes "ID" in A1 and each field that has a DataColumn in the row's mapping in the next
        /// columns, in definition order. The returned map goes from sheet column number to field
        /// Id; for two mapped fields it is {2: first Id, 3: second Id}.
        /// </summary>
        private IReadOnlyDictionary<int, int> GenerateHeader(ExcelWorksheet sheet, DataSheetEntity dataSheet, ExcelDataRow dataRow)
        {
            int row, column;
            row = column = 1;
            var dict = new Dictionary<int, int>();
            sheet.Cells[row, column].Value = "ID";

            foreach (var child in dataSheet.Children.Where(e => dataRow.ColumnMapping.ContainsKey(e.Id)))
            {
                column++;
                sheet.Cells[row, column].Value = child.Name;
                dict[column] = child.Id;

                if (child.BaseType == (int)DataFieldType.Datetime)
                {
                    // Date columns get a display format so the stored DateTime values are not
                    // shown as raw serial numbers.
                    sheet.Column(column).Style.Numberformat.Format = "yyyy/MM/dd hh:mm";
                }
            }
            return dict;
        }
        /// <summary>
        /// Writes one sheet row per data row from row 2 down, under the header made by
        /// GenerateHeader. Column 1 holds the identifier, mapped columns hold the DataRow values,
        /// and the error text goes one column past the last field, i.e. mapping.Count + 2; with
        /// three fields that is column 5.
        /// </summary>
        private void ExportError(ExcelWorksheet sheet, IEnumerable<ExcelDataRow> dataRows, IReadOnlyDictionary<int, int> mapping)
        {
            int row = 2;
            int column = 1;
            foreach (var data in dataRows)
            {
                sheet.Cells[row, column].Value = data.Identifier;
                foreach (var col in mapping)
                {
                    // A field listed in the header but without a DataColumn in this row's mapping
                    // leaves its cell blank.
                    if (data.ColumnMapping.TryGetValue(col.Value, out DataColumn dataColumn))
                    {
                        sheet.Cells[row, col.Key].Value = data.DataRow[dataColumn];
                    }
                }
                if (data.Error != null)
                {
                    sheet.Cells[row, mapping.Count + 2].Value = data.Error;
                }
                row++;
            }
        }
        private readonly ILogger _logger;
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Builds one DataColumn per field, named by the field's Column and typed by its BaseType:
        /// strings for text and both select kinds, double for numeric, DateTime for dates. Fields
        /// of any other base type get no column and no mapping entry, so their cells are later
        /// ignored; two fields with the same Column name make DataTable.Columns.Add throw.
        /// </summary>
        private (DataTable, IReadOnlyDictionary<int, DataColumn>) CreateTable(IEnumerable<DataFieldEntity> dataFields)
        {
            var dataTable = new DataTable();
            var mapping = new Dictionary<int, DataColumn>();

            foreach (var field in dataFields)
            {
                DataColumn dataColumn = null;
                switch ((DataFieldType)field.BaseType)
                {
                    case DataFieldType.Text:
                        dataColumn = new DataColumn(field.Column, typeof(string));
                        break;
                    case DataFieldType.Numeric:
                        dataColumn = new DataColumn(field.Column, typeof(double));
                        break;
                    case DataFieldType.Datetime:
                        dataColumn = new DataColumn(field.Column, typeof(DateTime));
                        break;
                    case DataFieldType.ValueSelect:
                        dataColumn = new DataColumn(field.Column, typeof(string));
                        break;
                    case DataFieldType.ValueMultiSelect:
                        dataColumn = new DataColumn(field.Column, typeof(string));
                        break;
                }
                if (dataColumn != null)
                {
                    dataTable.Columns.Add(dataColumn);
                    mapping[field.Id] = dataColumn;
                }
            }
            return (dataTable, mapping);
        }
        /// <summary>
        /// Converts a cell with EPPlus GetValue and returns any conversion exception instead of
        /// throwing it; on failure, or when the cell is null, the out value is the type's default,
        /// so null for string and double?.
        /// </summary>
        private static Exception ParseValue<T>(ExcelRangeBase input, out T value)
        {
            Exception exception = null;
            try
            {
                value = input == null ? default : input.GetValue<T>();
            }
            catch (Exception ex)
            {
                exception = ex;
                value = default;
            }
            return exception;
        }
        /// <summary>
        /// Numeric cell values are treated as OLE automation date serials, and any other value is
        /// converted by EPPlus. Exceptions are returned, with the out value set to null.
        /// </summary>
        private static Exception ParseValueDateTime(ExcelRangeBase input, out DateTime? value)
        {
            Exception exception = null;
            try
            {
                double serial;
                var val = input.Value;
                if (val is double)
                {
                    serial = (double)val;
                    // A serial below 60 is raised by one before conversion, so 59 is converted as
                    // 60 and 1 as 2; serials of 60 and above are converted unchanged.
                    if (serial < 60)
                    {
                        serial++;
                    }
                    value = DateTime.FromOADate(serial);
                }
                else
                {
                    value = input?.GetValue<DateTime?>();
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                value = null;
            }
            return exception;
        }
        /// <summary>
        /// Maps worksheet column numbers to fields by trimmed header text, with exact,
        /// case-sensitive name matching. Two fields sharing a name make ToDictionary throw.
        /// Unmatched or empty headers are skipped.
        /// </summary>
        private static IReadOnlyDictionary<int, DataFieldEntity> ParseHeaderRow(IEnumerable<ExcelRangeBase> header, IList<DataFieldEntity> dataFields)
        {
            var hashs = new HashSet<int>(dataFields.Count);
            var fieldNames = dataFields.ToDictionary(e => e.Name, e => e);
            var dict = new Dictionary<int, DataFieldEntity>(dataFields.Count);

            foreach (var colunm in header)
            {
                string fieldName = colunm.Value?.ToString().Trim();
                // The Id set lets only the first header naming a field claim it, so a repeated
                // header leaves the mapping short and triggers the mismatch error.
                if (fieldName != null && fieldNames.TryGetValue(fieldName, out DataFieldEntity field) && hashs.Add(field.Id))
                {
                    // The key is the absolute sheet column, which is how ParseDataRow looks each
                    // cell up.
                    dict[colunm.Start.Column] = field;
                }
            }
            return dict;
        }
        /// <summary>
        /// Fills one new DataRow from a row's cells and stops at the first merged cell or
        /// conversion failure, leaving the localized message in Error. Cells whose column has no
        /// field, or whose field has no DataColumn, are passed over.
        /// </summary>
        private ExcelDataRow ParseDataRow(IEnumerable<ExcelRangeBase> cells, IReadOnlyDictionary<int, DataFieldEntity> inputMapping, IReadOnlyDictionary<int, DataColumn> outputMapping, Func<ExcelDataRow> rowFactory, ParserFactory parserFactory)
        {
            ExcelDataRow parsedData = rowFactory();
            var datarow = parsedData.DataRow;
            Exception exception = null;

            foreach (var cell in cells)
            {
                // ParseErrorCell tracks the cell being read, so after an early break it names the
                // failing cell.
                parsedData.ParseErrorCell = cell.Address;
                if (cell.Merge)
                {
                    parsedData.Error = _stringLocalizer.GetString(MessageId.ParseCellMerged, cell.FullAddressAbsolute);
                    break;
                }
                else if (inputMapping.TryGetValue(cell.Start.Column, out DataFieldEntity entity) && outputMapping.TryGetValue(entity.Id, out DataColumn column))
                {
                    switch ((DataFieldType)entity.BaseType)
                    {
                        case DataFieldType.Text:
                            exception = parserFactory.TryGetString(cell, out string value);

                            if (exception == null)
                            {
                                // Empty cells become empty strings. A value longer than
                                // FieldLength is still stored, but the length error then stops the
                                // row.
                                value ??= string.Empty;
                                if (value.Length > entity.FieldLength)
                                {
                                    exception = new ArgumentException(_stringLocalizer.GetString(MessageId.ParseCellStringTooLong, entity.FieldLength, cell.FullAddressAbsolute));
                                }
                                datarow[column] = value;
                            }
                            break;
                        case DataFieldType.Numeric:
                            exception = parserFactory.TryGetNumeric(cell, out double? numValue);

                            if (exception == null)
                            {
                                // An empty numeric cell is stored as 0, not as DBNull.
                                datarow[column] = numValue ?? 0;
                            }
                            break;
                        case DataFieldType.Datetime:
                            exception = parserFactory.TryGetDateTime(cell, out DateTime? dateValue);

                            if (exception == null)
                            {
                                if (dateValue.HasValue)
                                {
                                    datarow[column] = dateValue.Value;
                                }
                                else
                                {
                                    // An empty date cell is stored as DBNull.
                                    datarow[column] = DBNull.Value;
                                }
                            }
                            break;
                        case DataFieldType.ValueSelect:
                        // Select fields get a DataColumn but are not read here, so their columns
                        // stay DBNull.
                        case DataFieldType.ValueMultiSelect:
                            break;
                    }
                    if (exception != null)
                    {
                        parsedData.ParseErrorCell = cell.Address;
                        parsedData.Error = _stringLocalizer.GetString(MessageId.ParseCellValueFailure, cell.FullAddressAbsolute, exception.Message);
                        break;
                    }
                    else if (parsedData.Address == null)
                    {
                        parsedData.Address = cell.Address;
                    }
                }
            }
            return parsedData;
        }

        /// <summary>
        /// Reads every row below the header into one shared DataTable, taking each row's identifier
        /// from the first used column. It stops at the first cell error or identifier that is not
        /// an integer, and returns the rows sorted by identifier.
        /// </summary>
        private (object, IList<ExcelDataRow>) ParseDataTable(ExcelWorksheet worksheet, IEnumerable<int> columns, IReadOnlyDictionary<int, DataFieldEntity> inputMapping, ParserFactory parserFactory)
        {
            var dimension = worksheet.Dimension;
            var topLeft = dimension.Start;
            var bottomRight = dimension.End;
            var cells = worksheet.Cells;

            var parsedDatas = new List<ExcelDataRow>();
            var (dataTable, columnMapping) = CreateTable(inputMapping.Values);
            Func<ExcelDataRow> rowFactory = () => ExcelDataRow.Create(dataTable);

            for (int row = topLeft.Row + 1; row <= bottomRight.Row; row++)
            {
                var parsedData = ParseDataRow(columns.Select(e => cells[row, topLeft.Column + e]), inputMapping, columnMapping, rowFactory, parserFactory);

                parsedData.ColumnMapping = columnMapping;
                if (parsedData.Error != null)
                {
                    return (parsedData.Error, null);
                }
                // The identifier cell is read as text and parsed, so "12" gives 12 while blank or
                // "A1" fails the whole sheet.
                if (int.TryParse(cells[row, topLeft.Column]?.GetValue<string>(), out int identifier))
                {
                    parsedData.Identifier = identifier;
                }
                else
                {
                    return (_stringLocalizer.GetString(MessageId.ParseCellIdentifierFailure, cells[row, topLeft.Column]?.FullAddressAbsolute, cells[row, topLeft.Column]?.Value), null);
                }
                dataTable.Rows.Add(parsedData.DataRow);
                parsedDatas.Add(parsedData);
            }
            // Sorting puts rows with equal identifiers next to each other; it does not affect the
            // master duplicate check, which uses a set.
            parsedDatas.Sort((x, y) => x.Identifier.CompareTo(y.Identifier));

            return (null, parsedDatas);
        }
        /// <summary>
        /// Bundles the static conversion functions as delegates so both import paths pass one
        /// object into the row parser; a new instance is made per import call and holds no state.
        /// </summary>
        private class ParserFactory
        {
            public StringParser TryGetString { get;  }
            public NumericParser TryGetNumeric { get; }
            public DateTimeParser TryGetDateTime { get; }
            public HeaderParser HeaderParser { get; }
            private ParserFactory(StringParser stringParser, NumericParser numericParser, DateTimeParser dateTimeParser, HeaderParser headerParser)
            {
                TryGetString = stringParser;
                TryGetNumeric = numericParser;
                TryGetDateTime = dateTimeParser;
                HeaderParser = headerParser;
            }
            public static ParserFactory Create()
            {
                return new ParserFactory(
                    ParseValue<string>,
                    ParseValue<double?>,
                    ParseValueDateTime,
                    ParseHeaderRow
                );
            }
        }
        /// <summary>
        /// Each conversion delegate returns the exception it caught, or null on success, and hands
        /// back the converted value through out.
        /// </summary>
        private delegate Exception StringParser(ExcelRangeBase range, out string value);
        private delegate Exception NumericParser(ExcelRangeBase range, out double? value);
        private delegate Exception DateTimeParser(ExcelRangeBase range, out DateTime? value);
        /// <summary>
        /// Maps sheet column numbers to the fields whose names the header cells hold.
        /// </summary>
        private  delegate IReadOnlyDictionary<int, DataFieldEntity> HeaderParser(IEnumerable<ExcelRangeBase> cells, IList<DataFieldEntity> fields);

    }
}
