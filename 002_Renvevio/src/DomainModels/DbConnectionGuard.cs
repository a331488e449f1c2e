/*
 * Wraps an EF Core relational connection and records whether this guard itself opened the
 * connection or began the transaction. Close, commit, rollback and dispose act only on what the
 * guard started, so code that runs inside a caller's open connection or transaction leaves them to
 * that caller. A typical order is open, begin a transaction, do the work, commit, then dispose,
 * which rolls back a transaction the guard began but did not commit and closes a connection it
 * opened.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Storage;

namespace Renvevio.DomainModels
{
    public class DbConnectionGuard : IDisposable
    {
        private readonly IRelationalConnection _connection;
        /// <summary>
        /// True only while this guard owns the open connection; an already open connection leaves
        /// it false.
        /// </summary>
        private bool _connectionOpened;
        private bool _transactionOpened;

        public DbConnectionGuard(IRelationalConnection connection)
        {
            _connection = connection;

            _connectionOpened = false;
            _transactionOpened = false;
        }

        /// <summary>
        /// Gives the provider's underlying transaction, or null when the connection has no current
        /// transaction.
        /// </summary>
        public DbTransaction GetDbTransaction()
        {
            var current = _connection.CurrentTransaction;
            return current == null ? null : current.GetDbTransaction();
        }

        /// <summary>
        /// Returns whether the connection is open afterwards, whichever code opened it; the flag is
        /// set only when this call did the opening.
        /// </summary>
        public bool Open()
        {
            if (_connection.DbConnection.State != ConnectionState.Open)
            {
                _connection.Open(false);

                _connectionOpened = true;
            }

            return _connection.DbConnection.State == ConnectionState.Open;
        }

        public async Task<bool> OpenAsync(CancellationToken cancellation = default)
        {
            if (_connection.DbConnection.State != ConnectionState.Open)
            {
                await _connection.OpenAsync(cancellation, false);

                _connectionOpened = true;
            }

            return _connection.DbConnection.State == ConnectionState.Open;
        }

        /// <summary>
        /// Returns true even when the guard never opened the connection, because the result reports
        /// that the guard no longer owns an open connection, not that the connection is closed.
        /// </summary>
        public bool Close()
        {
            if (_connectionOpened)
            {
                _connection.Close();

                _connectionOpened = false;
            }

            return !_connectionOpened;
        }

        public async Task<bool> CloseAsync()
        {
            if (_connectionOpened)
            {
                await _connection.CloseAsync();

                _connectionOpened = false;
            }

            return !_connectionOpened;
        }

        public IDbContextTransaction TryBeginTransaction()
        {
            // A new transaction is begun when there is none or when the current one has no
            // underlying provider transaction; otherwise the existing transaction is returned and
            // the flag stays false.
            if (_connection.CurrentTransaction == null || _connection.CurrentTransaction.GetDbTransaction() == null)
            {
                _connection.BeginTransaction();
                _transactionOpened = true;
            }

            return _connection.CurrentTransaction;
        }

        public async Task<IDbContextTransaction> TryBeginTransactionAsync(CancellationToken cancellation = default)
        {
            if (_connection.CurrentTransaction == null || _connection.CurrentTransaction.GetDbTransaction() == null)
            {
                await _connection.BeginTransactionAsync(cancellation);

                _transactionOpened = true;
            }

            return _connection.CurrentTransaction;
        }

        /// <summary>
        /// A transaction begun by other code is left for that code to commit. The flag is cleared
        /// only after a successful commit, so if the commit throws, Dispose still rolls the
        /// transaction back.
        /// </summary>
        public void TryCommit()
        {
            if (_transactionOpened)
            {
                _connection.CurrentTransaction.Commit();
                _transactionOpened = false;
            }
        }
        public Task TryCommitAsync(CancellationToken cancellation = default)
        {
            if (_transactionOpened)
            {
                // The caller awaits the commit: a provider whose commit is truly asynchronous
                // (Npgsql) keeps the connection busy until it ends.
                _transactionOpened = false;
                return _connection.CurrentTransaction.CommitAsync(cancellation);
            }
            return Task.CompletedTask;
        }

        public void TryRollback()
        {
            if (_transactionOpened)
            {
                _connection.CurrentTransaction.Rollback();
                _transactionOpened = false;
            }
        }

        public Task TryRollbackAsync(CancellationToken cancellation = default)
        {
            if (_transactionOpened)
            {
                // As with commit, the caller awaits the rollback.
                _transactionOpened = false;
                return _connection.CurrentTransaction.RollbackAsync(cancellation);
            }
            return Task.CompletedTask;
        }


        /// <summary>
        /// The rollback runs before the close because it needs the connection, and each step runs
        /// only for what this guard opened or began.
        /// </summary>
        public void Dispose()
        {
            if (_transactionOpened)
            {
                _connection.CurrentTransaction?.Rollback();
                _transactionOpened = false;
            }
            if (_connectionOpened)
            {
                _connection.Close();
                _connectionOpened = false;
            }
        }
    }
}
