/*
 * Groups the package names of six Entity Framework Core database providers as string constants, so
 * code can refer to a provider by a fixed name instead of repeating the literal.
 */
using System;

namespace Renvevio.DomainModels
{
    public class DatabaseProvider
    {
        public const String SqlServer = "Microsoft.EntityFrameworkCore.SqlServer";

        public const String Oracle = "Oracle.EntityFrameworkCore";

        public const String PomeloMysql = "Pomelo.EntityFrameworkCore.MySql";

        public const String PostgreSql = "Npgsql.EntityFrameworkCore.PostgreSQL";

        public const String Sqlite = "Microsoft.EntityFrameworkCore.Sqlite";

        public const String Firebird = "FirebirdSql.EntityFrameworkCore.Firebird";
    }
}
