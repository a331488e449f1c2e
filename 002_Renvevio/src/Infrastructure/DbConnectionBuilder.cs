/*
 * Turns connection settings into a connection string for one database client: the generic base
 * holds that client's DbConnectionStringBuilder, and each derived class maps server, user,
 * password, pooling and optional integrated or attached-file settings onto the client's own keys.
 * FromObject reads same-named public properties from any object by reflection and feeds them to
 * the abstract setters, while ToObject reads them back through the getters into a new object. The
 * With methods all change the one shared Builder and return this for chaining. FromObject and
 * WithConnection replace Builder, so settings made before them are lost and they belong first in a
 * chain.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;

namespace Renvevio.Infrastructure
{
    /// <summary>
    /// Builds a connection string for one database type on that client's connection string
    /// builder. FromObject reads the settings of a solution connection (DbConnectionObject) or a
    /// linked server (LinkedServerEntity) by property name; ToObject writes them back.
    /// </summary>
    public abstract class DbConnectionBuilder<TBuilder> : IDbConnectionBuilder
        where TBuilder : DbConnectionStringBuilder, new()
    {
        /// <summary>
        /// Only used to answer IsSupportDatabase; the builder forwards those calls to it.
        /// </summary>
        private readonly IDatabaseProvider _support;

        protected DbConnectionBuilder(IDatabaseProvider support, int databaseType)
        {
            _support = support;
            DatabaseType = databaseType;
        }

        /// <summary>
        /// Every setter and getter below works on this instance; it is swapped for a new one by
        /// FromObject and WithConnection.
        /// </summary>
        protected TBuilder Builder { get; private set; } = new TBuilder();

        public int DatabaseType { get; }

        public bool IsSupportDatabase(string type, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
            => _support.IsSupportDatabase(type, comparison);

        public bool IsSupportDatabase(int type) => _support.IsSupportDatabase(type);

        /// <summary>
        /// Reads the string as built so far, so calls made after Build do not change a string
        /// already taken.
        /// </summary>
        public string Build() => Builder.ConnectionString;

        public DbConnection BuildDbConnection()
        {
            // A new, unopened connection is made on each call.
            var connection = CreateConnection();
            connection.ConnectionString = Build();
            return connection;
        }

        protected abstract DbConnection CreateConnection();

        protected abstract void SetServer(string address, string database, uint port);

        protected abstract (string Address, string Database, uint Port) GetServer();

        protected abstract void SetUser(string userId);

        protected abstract string GetUser();

        protected abstract void SetPassword(string password);

        protected abstract string GetPassword();

        protected abstract void SetPooling(bool pooling, int minSize, int maxSize);

        /// <summary>
        /// The base writes through the string indexer; every derived class here overrides it with
        /// the client's typed property.
        /// </summary>
        protected virtual void SetPersistSecurityInfo(bool value) => Builder["Persist Security Info"] = value;

        /// <summary>
        /// No-op unless overridden; only the SQL Server and PostgreSQL builders do, so the others
        /// ignore integrated security.
        /// </summary>
        protected virtual void SetIntegrated(bool value) { }

        protected virtual bool GetIntegrated() => false;

        /// <summary>
        /// Only the SQL Server builder overrides this pair; elsewhere an attached file is dropped
        /// and read back as null.
        /// </summary>
        protected virtual void SetAttachDBFilename(string value) { }

        protected virtual string GetAttachDBFilename() => null;

        public IDbConnectionBuilder FromObject<T>(T value) where T : class
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // A fresh builder so nothing from an earlier FromObject or With call carries over.
            Builder = new TBuilder();
            // Port is read as object so any numeric or numeric-string property works;
            // Convert.ToUInt32 turns an int 1433 into 1433u and throws on a negative value.
            var port = Read<object>(value, "Port");
            SetServer(Read<string>(value, "Server"), Read<string>(value, "Database"), port == null ? 0u : Convert.ToUInt32(port));
            // A missing or null property reads as null and so counts as false.
            var anonymous = Read<bool?>(value, "Anonymous") ?? false;
            var integrated = Read<bool?>(value, "Integrated") ?? false;
            if (integrated)
            {
                SetIntegrated(true);
            }
            // Credentials are set only when neither flag is on; UserId wins over LoginName and
            // Password over LoginPassword, so an object with only LoginName still supplies a user.
            if (!anonymous && !integrated)
            {
                SetUser(Read<string>(value, "UserId") ?? Read<string>(value, "LoginName"));
                SetPassword(Read<string>(value, "Password") ?? Read<string>(value, "LoginPassword"));
            }
            var attach = Read<string>(value, "AttachDBFilename");
            // A null or empty file name leaves the builder's default in place.
            if (!string.IsNullOrEmpty(attach))
            {
                SetAttachDBFilename(attach);
            }
            return this;
        }

        public T ToObject<T>() where T : class
        {
            // T needs a public parameterless constructor, or Activator throws
            // MissingMethodException.
            var result = Activator.CreateInstance<T>();
            var (address, database, port) = GetServer();
            Write(result, "Server", address);
            Write(result, "Database", database);
            // The port goes in as int and Write converts it to the property type, so an int Port
            // gets 1433 and a string Port gets "1433".
            Write(result, "Port", (int)port);
            Write(result, "UserId", GetUser());
            Write(result, "Password", GetPassword());
            // Properties that T lacks or cannot write are skipped without error.
            Write(result, "Integrated", GetIntegrated());
            Write(result, "AttachDBFilename", GetAttachDBFilename());
            return result;
        }

        public IDbConnectionBuilder WithConnection(string connectionString)
        {
            // A null string becomes an empty builder rather than an exception.
            Builder = new TBuilder { ConnectionString = connectionString ?? string.Empty };
            return this;
        }

        /// <summary>
        /// A null password takes the password out of the connection string.
        /// </summary>
        public IDbConnectionBuilder WithPassword(string password)
        {
            SetPassword(password);
            return this;
        }

        /// <summary>
        /// Because persistsecurity defaults to false, each call also writes Persist Security Info,
        /// turning it off unless asked.
        /// </summary>
        public IDbConnectionBuilder WithServer(string address, string database, uint port = 0, bool persistsecurity = false)
        {
            SetServer(address, database, port);
            SetPersistSecurityInfo(persistsecurity);
            return this;
        }

        public IDbConnectionBuilder WithCredential(string userId, string password)
        {
            SetUser(userId);
            SetPassword(password);
            return this;
        }

        public IDbConnectionBuilder WithPooling(bool pooling, int minSize, int maxSize)
        {
            SetPooling(pooling, minSize, maxSize);
            return this;
        }

        public IDbConnectionBuilder WithOption(IReadOnlyDictionary<string, object> options)
        {
            if (options != null)
            {
                foreach (var option in options)
                {
                    // Keys go in raw through the indexer on the same builder, so an option named
                    // like a key already set replaces it and a later With call can replace the
                    // option.
                    Builder[option.Key] = option.Value;
                }
            }
            return this;
        }

        /// <summary>
        /// Returns default when the property is missing or null, the value itself when it already
        /// has type TValue, and otherwise converts to the underlying type of a nullable, so a
        /// string "true" read as bool? becomes true; an unconvertible value throws.
        /// </summary>
        private static TValue Read<TValue>(object source, string name)
        {
            var property = source.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            var value = property?.GetValue(source);
            if (value == null)
                return default;
            if (value is TValue typed)
                return typed;
            var target = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
            return (TValue)Convert.ChangeType(value, target);
        }

        /// <summary>
        /// Missing or read-only properties are ignored; a non-null value is converted to the
        /// property type, or its underlying type when the property is nullable.
        /// </summary>
        private static void Write(object target, string name, object value)
        {
            var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                property.SetValue(target, value == null ? null : Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
            }
        }
    }

    public class SqlServerConnectionBuilder : DbConnectionBuilder<Microsoft.Data.SqlClient.SqlConnectionStringBuilder>
    {
        public SqlServerConnectionBuilder(int type) : base(new SqlServerSupport(), type) { }

        protected override DbConnection CreateConnection() => new Microsoft.Data.SqlClient.SqlConnection();

        protected override void SetServer(string address, string database, uint port)
        {
            // The ?? applies only to the no-port branch: ("db1", _, 1433) gives "db1,1433", port 0
            // gives "db1", and a null address with a port gives ",1433".
            Builder.DataSource = port > 0 ? $"{address},{port}" : address ?? string.Empty;
            Builder.InitialCatalog = database ?? string.Empty;
        }

        protected override (string Address, string Database, uint Port) GetServer()
        {
            var parts = (Builder.DataSource ?? string.Empty).Split(',');
            // "db1,1433" splits into address "db1" and port 1433; a missing or non-numeric part
            // after the comma gives port 0.
            return (parts[0], Builder.InitialCatalog, parts.Length > 1 && uint.TryParse(parts[1], out var port) ? port : 0u);
        }

        protected override void SetUser(string userId) => Builder.UserID = userId ?? string.Empty;

        protected override string GetUser() => Builder.UserID;

        protected override void SetPassword(string password)
        {
            // Removing the key rather than setting it empty is what makes a null password leave
            // the connection string.
            if (password == null) Builder.Remove("Password"); else Builder.Password = password;
        }

        protected override string GetPassword() => Builder.Password;

        protected override void SetPooling(bool pooling, int minSize, int maxSize)
        {
            Builder.Pooling = pooling;
            Builder.MinPoolSize = minSize;
            Builder.MaxPoolSize = maxSize;
        }

        protected override void SetPersistSecurityInfo(bool value) => Builder.PersistSecurityInfo = value;

        protected override void SetIntegrated(bool value) => Builder.IntegratedSecurity = value;

        protected override bool GetIntegrated() => Builder.IntegratedSecurity;

        protected override void SetAttachDBFilename(string value) => Builder.AttachDBFilename = value;

        protected override string GetAttachDBFilename() => Builder.AttachDBFilename;
    }

    public class MySqlConnectionBuilder : DbConnectionBuilder<MySqlConnector.MySqlConnectionStringBuilder>
    {
        public MySqlConnectionBuilder(int type) : base(new MySqlSupport(), type) { }

        protected override DbConnection CreateConnection() => new MySqlConnector.MySqlConnection();

        protected override void SetServer(string address, string database, uint port)
        {
            Builder.Server = address ?? string.Empty;
            Builder.Database = database ?? string.Empty;
            // Port 0 leaves the port the builder already has.
            if (port > 0) Builder.Port = port;
        }

        protected override (string Address, string Database, uint Port) GetServer() => (Builder.Server, Builder.Database, Builder.Port);

        protected override void SetUser(string userId) => Builder.UserID = userId ?? string.Empty;

        protected override string GetUser() => Builder.UserID;

        protected override void SetPassword(string password)
        {
            if (password == null) Builder.Remove("Password"); else Builder.Password = password;
        }

        protected override string GetPassword() => Builder.Password;

        protected override void SetPooling(bool pooling, int minSize, int maxSize)
        {
            Builder.Pooling = pooling;
            // Negative sizes are clamped to 0 before the cast, since these properties are
            // unsigned.
            Builder.MinimumPoolSize = (uint)Math.Max(0, minSize);
            Builder.MaximumPoolSize = (uint)Math.Max(0, maxSize);
        }

        protected override void SetPersistSecurityInfo(bool value) => Builder.PersistSecurityInfo = value;
    }

    public class OracleConnectionBuilder : DbConnectionBuilder<Oracle.ManagedDataAccess.Client.OracleConnectionStringBuilder>
    {
        /// <summary>
        /// Used when SetServer is given port 0.
        /// </summary>
        private const int DefaultPort = 1521;

        public OracleConnectionBuilder(int type) : base(new OracleSupport(), type) { }

        protected override DbConnection CreateConnection() => new Oracle.ManagedDataAccess.Client.OracleConnection();

        /// <summary>
        /// Oracle takes server, port and service name together as the data source, in the easy
        /// connect form host:port/service.
        /// </summary>
        protected override void SetServer(string address, string database, uint port)
        {
            // ("host", "orcl", 0) gives "host:1521/orcl"; a null address or database leaves that
            // part empty.
            Builder.DataSource = $"{address}:{(port > 0 ? port : DefaultPort)}/{database}";
        }

        protected override (string Address, string Database, uint Port) GetServer()
        {
            var source = Builder.DataSource ?? string.Empty;
            var slash = source.IndexOf('/');
            var hostPort = slash < 0 ? source : source.Substring(0, slash);
            var database = slash < 0 ? string.Empty : source.Substring(slash + 1);
            var colon = hostPort.LastIndexOf(':');
            // For "host:1521/orcl" the slash splits off "orcl" and the last colon gives port 1521
            // and address "host"; with no slash the database is empty, and with no colon after the
            // first character the port is 0.
            var port = colon > 0 && uint.TryParse(hostPort.Substring(colon + 1), out var p) ? p : 0u;
            return (colon > 0 ? hostPort.Substring(0, colon) : hostPort, database, port);
        }

        protected override void SetUser(string userId) => Builder.UserID = userId ?? string.Empty;

        protected override string GetUser() => Builder.UserID;

        protected override void SetPassword(string password)
        {
            if (password == null) Builder.Remove("Password"); else Builder.Password = password;
        }

        protected override string GetPassword() => Builder.Password;

        protected override void SetPooling(bool pooling, int minSize, int maxSize)
        {
            Builder.Pooling = pooling;
            Builder.MinPoolSize = minSize;
            Builder.MaxPoolSize = maxSize;
        }

        protected override void SetPersistSecurityInfo(bool value) => Builder.PersistSecurityInfo = value;
    }

    public class PostgresqlConnectionBuilder : DbConnectionBuilder<Npgsql.NpgsqlConnectionStringBuilder>
    {
        public PostgresqlConnectionBuilder(int type) : base(new PostgreSupport(), type) { }

        protected override DbConnection CreateConnection() => new Npgsql.NpgsqlConnection();

        protected override void SetServer(string address, string database, uint port)
        {
            // Unlike the other builders, null address and database are passed through as they are
            // rather than turned into empty strings.
            Builder.Host = address;
            Builder.Database = database;
            // Port 0 keeps the builder's current port.
            if (port > 0) Builder.Port = (int)port;
        }

        /// <summary>
        /// The int port is cast to uint for the shared tuple.
        /// </summary>
        protected override (string Address, string Database, uint Port) GetServer() => (Builder.Host, Builder.Database, (uint)Builder.Port);

        /// <summary>
        /// A null user is passed through here, not turned into an empty string.
        /// </summary>
        protected override void SetUser(string userId) => Builder.Username = userId;

        protected override string GetUser() => Builder.Username;

        protected override void SetPassword(string password)
        {
            if (password == null) Builder.Remove("Password"); else Builder.Password = password;
        }

        protected override string GetPassword() => Builder.Password;

        protected override void SetPooling(bool pooling, int minSize, int maxSize)
        {
            Builder.Pooling = pooling;
            Builder.MinPoolSize = minSize;
            Builder.MaxPoolSize = maxSize;
        }

        protected override void SetPersistSecurityInfo(bool value) => Builder.PersistSecurityInfo = value;

        /// <summary>
        /// With the SQL Server builder, the only one that keeps integrated security, so FromObject
        /// and ToObject carry the Integrated flag.
        /// </summary>
        protected override void SetIntegrated(bool value) => Builder.IntegratedSecurity = value;

        protected override bool GetIntegrated() => Builder.IntegratedSecurity;
    }
}
