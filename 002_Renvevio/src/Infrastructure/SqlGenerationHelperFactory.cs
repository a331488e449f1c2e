/*
 * Maps a database type, given as an enum value or a name, to a RelationalSqlGenerationHelper
 * subclass that quotes identifiers and names parameters in that database's style. The private
 * constructor leaves the static Instance as the way in from outside, and each Create call returns
 * a new helper. An unknown type gives null rather than an exception. SQL Server and LocalDB use
 * the same bracket helper class, MySQL overrides quoting with backticks, Oracle overrides only the
 * parameter prefixes, and PostgreSQL keeps every default of the base class.
 */
using System;
using System.Text;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;

namespace Renvevio.Infrastructure
{
    /// <summary>
    /// Identifier quoting and parameter naming of each database type, for SQL written outside a
    /// context of that database (linked servers, input text).
    /// </summary>
    public sealed class SqlGenerationHelperFactory : ISqlGenerationHelperFactory
    {
        public static readonly SqlGenerationHelperFactory Instance = new SqlGenerationHelperFactory();

        private SqlGenerationHelperFactory()
        {
        }

        /// <summary>
        /// Parsing ignores case, so "sqlserver" and "SqlServer" both resolve. A null or a name that
        /// is not a member gives null, because TryParse returns false.
        /// </summary>
        public ISqlGenerationHelper Create(string type)
            => Enum.TryParse<DatabaseProviderType>(type, true, out var value) ? Create(value) : null;

        public ISqlGenerationHelper Create(DatabaseProviderType type) => type switch
        {
            DatabaseProviderType.SqlServer => new SqlServerSqlGenerationHelper(),
            DatabaseProviderType.LocalDB => new SqlServerSqlGenerationHelper(),
            DatabaseProviderType.PostgreSql => new PostgreSqlGenerationHelper(),
            DatabaseProviderType.MySql => new MySqlGenerationHelper(),
            DatabaseProviderType.Oracle => new OracleSqlGenerationHelper(),
            _ => null,
        };
    }

    /// <summary>[name], @parameters, GO between batches.</summary>
    public class SqlServerSqlGenerationHelper : RelationalSqlGenerationHelper
    {
        /// <summary>
        /// Each helper builds its own empty dependencies object, so it can be created without an EF
        /// Core service provider.
        /// </summary>
        public SqlServerSqlGenerationHelper() : base(new RelationalSqlGenerationHelperDependencies())
        {
        }

        /// <summary>
        /// Scripts from this helper end each batch with GO and a blank line, the separator that SQL
        /// Server tools split batches on.
        /// </summary>
        public override string BatchTerminator => "GO" + Environment.NewLine + Environment.NewLine;

        /// <summary>
        /// Only the closing bracket needs doubling inside brackets: a]b becomes a]]b, and
        /// DelimitIdentifier then writes [a]]b].
        /// </summary>
        public override string EscapeIdentifier(string identifier) => identifier.Replace("]", "]]");

        public override void EscapeIdentifier(StringBuilder builder, string identifier)
            => builder.Append(EscapeIdentifier(identifier));

        public override string DelimitIdentifier(string identifier) => $"[{EscapeIdentifier(identifier)}]";

        public override void DelimitIdentifier(StringBuilder builder, string identifier)
            => builder.Append(DelimitIdentifier(identifier));
    }

    /// <summary>"name", @parameters.</summary>
    public class PostgreSqlGenerationHelper : RelationalSqlGenerationHelper
    {
        public PostgreSqlGenerationHelper() : base(new RelationalSqlGenerationHelperDependencies())
        {
        }
    }

    /// <summary>`name`, @parameters.</summary>
    public class MySqlGenerationHelper : RelationalSqlGenerationHelper
    {
        public MySqlGenerationHelper() : base(new RelationalSqlGenerationHelperDependencies())
        {
        }

        /// <summary>
        /// A backtick inside a name is doubled, so a`b is written as `a``b` once delimited.
        /// </summary>
        public override string EscapeIdentifier(string identifier) => identifier.Replace("`", "``");

        public override void EscapeIdentifier(StringBuilder builder, string identifier)
            => builder.Append(EscapeIdentifier(identifier));

        public override string DelimitIdentifier(string identifier) => $"`{EscapeIdentifier(identifier)}`";

        public override void DelimitIdentifier(StringBuilder builder, string identifier)
            => builder.Append(DelimitIdentifier(identifier));
    }

    /// <summary>"name", :parameters.</summary>
    public class OracleSqlGenerationHelper : RelationalSqlGenerationHelper
    {
        public OracleSqlGenerationHelper() : base(new RelationalSqlGenerationHelperDependencies())
        {
        }

        /// <summary>
        /// Oracle binds named parameters with a colon, so a parameter p0 is written :p0 both as its
        /// name and as its placeholder in the SQL text.
        /// </summary>
        public override string GenerateParameterName(string name) => ":" + name;

        public override void GenerateParameterName(StringBuilder builder, string name)
            => builder.Append(':').Append(name);

        public override string GenerateParameterNamePlaceholder(string name) => ":" + name;

        public override void GenerateParameterNamePlaceholder(StringBuilder builder, string name)
            => builder.Append(':').Append(name);
    }
}
