namespace Renvevio.Interfaces
{

using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data;

using Renvevio.DomainModels;

using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;

/// <summary>
/// Creates temporary SQL tables from JSON input, data tables or stored rows, and builds drop,
/// truncate and query commands.
/// </summary>
public interface IConcreteSqlBuilder
{

    /// <summary>
    /// Crete temp table from input JToken
    /// This method is used to:
    /// 1. Cruete data sheet table for query/update/delete method
    /// 2. Create table param for procedure method
    /// </summary>
    /// <param name="dataSheets"></param>
    /// <param name="tableParamBinding">Map field key to table name</param>
    /// <param name="recordId"></param>
    /// <param name="param">Input or Result JToken structure</param>
    /// <returns></returns>
    Task BuildTempTableFromInput(IDbContextProvider contextProvider, IReadOnlyCollection<DataSheetEntity> dataSheets, IReadOnlyDictionary<int, string> tableParamBinding, IReadOnlyDictionary<int, HashSet<DataFieldEntity>> tableParamFields, int recordId, JToken param);

    /// <summary>
    /// Create temp table from multiple DataTable
    /// </summary>
    /// <param name="tableParamBinding"></param>
    /// <param name="tableParamFields"></param>
    /// <returns></returns>
    Task BuildTempTableFromInput(IDbContextProvider contextProvider, IReadOnlyDictionary<DataSheetEntity, DataTable> tableParamBinding, IReadOnlyDictionary<int, HashSet<DataFieldEntity>> tableParamFields);

    /// <summary>
    /// Create temp table from current data source
    /// This method is used to:
    /// 1. Cruete data sheet table for query/update/delete method
    /// 2. Create table param for procedure method
    /// </summary>
    /// <param name="dataSheets"></param>
    /// <param name="tableParamBinding">Map field key to table name</param>
    /// <param name="recordId"></param>
    /// <returns></returns>
    Task BuildTempTableFromStore(IDbContextProvider contextProvider, IReadOnlyCollection<DataSheetEntity> dataSheets, IReadOnlyDictionary<int, string> tableParamBinding, IReadOnlyDictionary<int, HashSet<DataFieldEntity>> tableParamFields, int recordId);

    #region DataSheet Manuplation

    /// <summary>
    /// Appends the command to the given builder rather than running it, so callers can batch
    /// several commands.
    /// </summary>
    void BuildSafeDeleteTableCommand(IDbContextProvider contextProvider, IEnumerable<string> names, IRelationalCommandBuilder builder);

    /// <summary>
    /// Truncate removes rows but keeps each named table.
    /// </summary>
    void BuildSafeTruncateTableCommand(IDbContextProvider contextProvider, IEnumerable<string> names, IRelationalCommandBuilder builder);

    /// <summary>
    /// Same as the table delete, for views.
    /// </summary>
    void BuildSafeDeleteViewCommand(IDbContextProvider contextProvider, IEnumerable<string> names, IRelationalCommandBuilder builder);

    #endregion

    #region Query

    /// <summary>
    /// Appends a command listing databases to the builder.
    /// </summary>
    void BuildQueryDatabaseCommand(IRelationalCommandBuilder builder);

    #endregion

}
}
