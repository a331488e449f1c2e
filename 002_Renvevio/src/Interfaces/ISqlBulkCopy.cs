/*
 * Declares bulk writing into a named destination table from a whole DataTable or a DataRow array,
 * sync or async with cancellation, plus column mappings and a disposable scope.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Data.Common;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface ISqlBulkCopy
    {
        void WriteToServer(DataTable source,string destinationTableName);
        Task WriteToServerAsync(DataTable source, string destinationTableName, CancellationToken cancellationToken = default);
        Task WriteToServerAsync(DataRow[] source,string destinationTableName, CancellationToken cancellationToken = default);
        IDisposable BeginBulkScope();
        void AddColumnMapping(BulkCopyColumnMapping mapping);
    }
}
