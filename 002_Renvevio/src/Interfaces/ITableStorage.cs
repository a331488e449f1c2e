/*
 * Reads and writes rows of form data sheets held as DataSet and DataTable objects. It saves
 * changes filtered by a row state and imports spreadsheet rows. It deletes by keys and changes
 * lock and report status. It also loads form data, pages form ids and exports.
 */
using Renvevio.DomainModels;
using Renvevio.Request;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
    public interface ITableStorage
    {
        /// <summary>
        /// Returns a named tuple of a modified count, a key and a string value.
        /// </summary>
        Task<(int ModifyCount, int Key, string Value)> SaveChangesAsync(IList<DataSheetEntity> template, DataSet dataSet, DataRowState state);

        /// <summary>
        /// Marked obsolete, so any use draws a build warning; the dictionary-based ImportAsync is
        /// the other import path.
        /// </summary>
        [Obsolete]
        Task ImportAsync(IList<DataSheetEntity> sheets, DataSet dataSet);
        Task<object> ImportAsync(IDictionary<DataSheetEntity, IList<ExcelDataRow>> source, FormImportRequest parameter);
        Task<int> DeleteAsync(IList<DataSheetEntity> sheets, IReadOnlyCollection<int> keys);
        Task<int> UpdateLockAsync(DataSheetEntity sheet, int key, ReportLockType type);
        Task<int> UpdateReportStatusAsync(DataSheetEntity sheet, int key, FormOperation type);
        Task<DataTable> GetDataAsync(DataSheetEntity sheet, IList<DataFieldEntity> fields, int id);
        Task<DataTable> GetDataAsync(DataSheetEntity sheet, System.Collections.Generic.ICollection<DefinedColumn> columns, int id);
        Task<(object PrimaryKeys, int PrimaryColumn)> GetDataAsync(IList<DataSheetEntity> dataSheets,int sheetId, int id,FormRequest request);
        Task<object> GetFormDataAsync(IList<DataSheetEntity> template, int id);

        [Obsolete]
        Task<DataSet> GetTemplateConnectFormDataAsync(IList<DataSheetEntity> dataSheets, int id, TemplateConnectEntity templateConnect);
        Task<DataTable> GetFormDeleteListAsync(IList<DataSheetEntity> template, int[] id);
        /// <summary>
        /// The tuple holds a list of ints and a single int.
        /// </summary>
        Task<Tuple<IList<int>,int>> GetFormPageAsync(IList<DataSheetEntity> sheets, FormRequest request);

        Task<DataSet> GetExportDataAsync(IList<DataSheetEntity> sheet, FormRequest request);
        Task<DataTable> GetClassificationDataAsync(ClassificationEntity list, DataSheetEntity sheet, ClassificationRequest request);
    }
}
