/*
 * Produces EF Core migration operations to create, alter or drop the tables behind data sheets.
 * Every method takes an optional operations list and returns a list of the same type, so callers
 * can pass one list through several calls.
 */
using Renvevio.DomainModels;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using System.Collections.Generic;

namespace Renvevio.Interfaces
{
    public interface ISqlOperationBuilder
    {
        List<MigrationOperation> CreateTable(DataSheetEntity sheet, List<MigrationOperation> operations = null);
        List<MigrationOperation> CreateTable(DataSheetEntity sheet, IEnumerable<DataFieldEntity> fields, List<MigrationOperation> operations = null);
        List<MigrationOperation> AlterTable(DataSheetEntity sheet, List<MigrationOperation> operations = null);
        List<MigrationOperation> AlterTable(DataSheetEntity sheet, IList<DataFieldEntity> fields, List<MigrationOperation> operations = null);
        List<MigrationOperation> DeleteTable(DataSheetEntity sheet, List<MigrationOperation> operations = null);
        List<MigrationOperation> AlterMultiTable(IEnumerable<DataSheetEntity> sheets, List<MigrationOperation> operations = null);
    }
}
