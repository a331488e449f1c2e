/*
 * Queries database metadata through a supplied IDbContextProvider: whether a named table or view
 * exists, paged stored procedures, a procedure's parameters, and a table's columns as
 * DataFieldEntity items.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
    public interface IInformationSchema
    {
        Task<bool> HasViewAsync(IDbContextProvider contextProvider, string name);

        Task<PagingResult<StoredProcedureEntity>> GetProcedureAsync(IDbContextProvider contextProvider, StoredProcedurePagingRequest request);

        Task<IList<StoredProcedureParamEntity>> GetProcedureParamAsync(IDbContextProvider contextProvider, string name);

        Task<List<DataFieldEntity>> GetTableSchemaAsync(IDbContextProvider contextProvider, string name);

        Task<bool> HasTableAsync(IDbContextProvider contextProvider, string name);
    }
}
