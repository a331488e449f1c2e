/*
 * Opens a LiteDB database file in a data folder beside the working directory and exposes it until
 * Dispose releases it once.
 */
using System;
using System.IO;
using LiteDB;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public sealed class LiteDatabaseStore : ILiteDatabaseStore
    {
        private readonly ILiteDatabase _database;

        private bool disposedValue;

        public LiteDatabaseStore()
        {
            // The folder is a sibling of the working directory: for /app/bin, the path is
            // /app/bin/../data.
            string datapath = Path.Combine(Directory.GetCurrentDirectory(), "..", "data");
            if (!Directory.Exists(datapath))
            {
                Directory.CreateDirectory(datapath);
            }
            datapath = Path.Combine(datapath, ".grantstore.db");
            _database = new LiteDatabase(datapath);
            disposedValue = false;
        }

        public ILiteDatabase Database => _database;

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing, so the database is disposed at
            // most once.
            if (!disposedValue)
            {
                if (disposing)
                {
                    _database?.Dispose();
                }

                disposedValue = true;
            }
        }
    }
}
