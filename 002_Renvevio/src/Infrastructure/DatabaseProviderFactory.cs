/*
 * Wraps an ADO.NET DbProviderFactory and passes each creation call straight to it. Every member is
 * virtual, so subclasses can override single operations. The constructor is protected, so only a
 * subclass can supply the factory.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renvevio.Interfaces;

namespace Renvevio.Infrastructure
{
    public class DatabaseProviderFactory : IDbProviderFactory
    {
        protected DbProviderFactory ProviderFactory { get; }

        protected DatabaseProviderFactory(DbProviderFactory factory)
        {
            ProviderFactory = factory;
        }

        public virtual DbCommand CreateCommand()
        {
            return ProviderFactory.CreateCommand();
        }

        public virtual DbCommandBuilder CreateCommandBuilder()
        {
            return ProviderFactory.CreateCommandBuilder();
        }

        public virtual DbConnection CreateConnection()
        {
            return ProviderFactory.CreateConnection();
        }

        public virtual DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return ProviderFactory.CreateConnectionStringBuilder();
        }

        public virtual DbDataAdapter CreateDataAdapter()
        {
            return ProviderFactory.CreateDataAdapter();
        }

        public virtual DbParameter CreateParameter()
        {
            return ProviderFactory.CreateParameter();
        }

        /// <summary>
        /// Returns the wrapped factory itself, not a new object.
        /// </summary>
        public virtual DbProviderFactory Factory()
        {
            return ProviderFactory;
        }

        /// <summary>
        /// Returns an empty collection unless a subclass overrides it.
        /// </summary>
        public virtual IReadOnlyCollection<string> SystemDatabase()
        {
            return Array.Empty<string>();
        }
    }
}
