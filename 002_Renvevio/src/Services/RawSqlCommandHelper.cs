using System;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    /// <summary>
    /// Base of the providers' raw SQL helpers: the text of each command is built from the model once,
    /// cached with CacheCommand, and handed back to the provider on later calls.
    /// </summary>
    public abstract class RawSqlCommandHelper : IRawSqlCommandHelper
    {
        private readonly ConcurrentDictionary<RawCommand, string> _commands = new ConcurrentDictionary<RawCommand, string>();

        public RawSqlCommand CreateCommand(IModel model, RawCommand commandId, params object[] parameter)
        {
            _commands.TryGetValue(commandId, out var sql);
            return CreateCommand(model, commandId, sql, parameter);
        }

        protected abstract RawSqlCommand CreateCommand(IModel model, RawCommand commandId, string sql, params object[] parameter);

        protected void CacheCommand(CacheCommandEventArgs e)
        {
            _commands[e.CommandId] = e.Sql;
        }
    }

    public class CacheCommandEventArgs : EventArgs
    {
        public CacheCommandEventArgs(RawCommand commandId, string sql)
        {
            CommandId = commandId;
            Sql = sql;
        }

        public RawCommand CommandId { get; }

        public string Sql { get; }
    }
}
