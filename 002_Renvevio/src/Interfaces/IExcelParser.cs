/*
 * A factory creates parsers, and each parser reads an import stream against one or several
 * DataSheetEntity templates. It returns an untyped object paired with rows grouped by sheet, which
 * GenerateError turns into a string.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using System.IO;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
    public interface IExcelFactory
    {
        IExcelParser CreateParser();
    }
    public interface IExcelParser
    {
        (object, IDictionary<DataSheetEntity, IList<ExcelDataRow>>) ParseImport(DataSheetEntity sheetEntity, Stream stream);

        (object, IDictionary<DataSheetEntity, IList<ExcelDataRow>>) ParseImport(IList<DataSheetEntity> dataSheets, Stream stream);

        Task<string> GenerateError(IDictionary<DataSheetEntity, IList<ExcelDataRow>> data);
        
    }
}
