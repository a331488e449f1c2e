/*
 * Abstract base that implements ISqlBulkCopy by leaving every member abstract, so a concrete
 * subclass supplies the actual table copy, column mapping and scope handling.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

using Renvevio.Interfaces;
using Renvevio.DomainModels;

namespace Renvevio.Infrastructure
{
	public abstract class BulkCopy: ISqlBulkCopy
	{
        public abstract void WriteToServer(DataTable source, string destinationTableName);
        public abstract Task WriteToServerAsync(DataTable source, string destinationTableName, CancellationToken cancellationToken);
        /// <summary>
        /// Array overload copies a chosen set of rows rather than a whole DataTable.
        /// </summary>
        public abstract Task WriteToServerAsync(DataRow[] source, string destinationTableName, CancellationToken cancellationToken);
        public abstract IDisposable BeginBulkScope();
        public abstract void AddColumnMapping(BulkCopyColumnMapping mapping);
    }
}
