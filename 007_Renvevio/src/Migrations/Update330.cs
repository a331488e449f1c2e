/*
 * Brings a SQL Server database up to the 3.3.0 schema through EF Core's migration pipeline. Up
 * first adds one nullable column to the query formula source table. It then creates six tables
 * keyed by a bigint id, adds owner indexes on three of them, and finally replaces two seeded
 * category rows. Each CreateIndex runs after the CreateTable it depends on, and each category
 * insert follows the delete of the same id. The attributes bind the class to SqlServerDbContext
 * and give it the id by which EF orders it among the other migrations and records it in the
 * history table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20210313000000_Update330")]
    public partial class Update330 : Migration
    {
        /// <summary>
        /// The SQL Server form of the 3.3.0 step of the PostgreSQL part: the input binding of query
        /// formula sources, the API call, server, mapping and parameter tables, the binding
        /// environment and variable tables, and the API data category.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, it needs no default: rows already in the table get
            // NULL, and the 40-character limit applies only to values written later.
            migrationBuilder.AddColumn<string>(
                name: "input_binding",
                table: "tb_sys_query_formula_source",
                type: "nvarchar(40)",
                maxLength: 40,
                nullable: true);

            // None of the six tables gives its id column an identity or default, so every insert
            // must supply the id itself. Columns such as api_server_id are plain bigints with no
            // foreign key, so the database does not check that they point at existing rows, and
            // the code that writes them has to keep them consistent.
            migrationBuilder.CreateTable(
                name: "tb_sys_api_call",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false),
                    api_server_id = table.Column<long>(type: "bigint", nullable: false),
                    method_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    is_async = table.Column<bool>(type: "bit", nullable: false),
                    async_id = table.Column<int>(type: "int", nullable: false),
                    err = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    message = table.Column<string>(type: "nvarchar(1024)", maxLength: 1024, nullable: true),
                    status = table.Column<int>(type: "int", nullable: false),
                    output_params = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    return_type = table.Column<int>(type: "int", nullable: false),
                    cs_total_duration = table.Column<int>(type: "int", nullable: false),
                    cs_is_memory = table.Column<bool>(type: "bit", nullable: false),
                    cs_api_return_type = table.Column<int>(type: "int", nullable: false),
                    cs_api_return_value = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    cs_db_duration = table.Column<int>(type: "int", nullable: false),
                    cs_server_process_duration = table.Column<int>(type: "int", nullable: false),
                    create_date = table.Column<DateTime>(type: "datetime", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is this table's only constraint, so rows repeating
                    // method_name or async_id are accepted. cs_api_return_value, as nvarchar(max),
                    // has no length cap, while the other text columns are limited to their
                    // declared size.
                    table.PrimaryKey("PK_tb_sys_api_call", x => x.id);
                });

            // is_active and is_default are non-null bits, and nothing in the schema stops several
            // server rows from having is_default set at once.
            migrationBuilder.CreateTable(
                name: "tb_sys_api_server",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false),
                    server_name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    is_active = table.Column<bool>(type: "bit", nullable: false),
                    code = table.Column<long>(type: "bigint", nullable: false),
                    is_default = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_api_server", x => x.id);
                });

            // Here sys_formula_id is nullable, unlike in tb_sys_binding_var, so an environment row
            // can exist without pointing at any formula.
            migrationBuilder.CreateTable(
                name: "tb_sys_binding_env",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false),
                    sys_formula_id = table.Column<long>(type: "bigint", nullable: true),
                    is_active = table.Column<bool>(type: "bit", nullable: false),
                    node_id = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_binding_env", x => x.id);
                });

            // api_call_id is a bigint like tb_sys_api_call.id, while call_id is a separate int
            // column. The owner column is the one indexed further down.
            migrationBuilder.CreateTable(
                name: "tb_sys_api_mapping",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false),
                    api_call_id = table.Column<long>(type: "bigint", nullable: false),
                    owner = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    call_type = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    call_id = table.Column<int>(type: "int", nullable: false),
                    consumer_owner_type = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_api_mapping", x => x.id);
                });

            // Each parameter row belongs to a call through api_call_id, and is_output and seq are
            // both non-null. string_value is capped at 256 characters, while value_type is
            // unbounded.
            migrationBuilder.CreateTable(
                name: "tb_sys_api_param",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false),
                    api_call_id = table.Column<long>(type: "bigint", nullable: false),
                    is_output = table.Column<bool>(type: "bit", nullable: false),
                    seq = table.Column<int>(type: "int", nullable: false),
                    owner = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    type = table.Column<int>(type: "int", nullable: false),
                    data_type = table.Column<int>(type: "int", nullable: false),
                    string_value = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    value_type = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_api_param", x => x.id);
                });

            // Apart from id, sys_formula_id and is_initiate, every column here is nullable,
            // including create_date, which is required in tb_sys_api_call.
            migrationBuilder.CreateTable(
                name: "tb_sys_binding_var",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false),
                    sys_formula_id = table.Column<long>(type: "bigint", nullable: false),
                    is_initiate = table.Column<int>(type: "int", nullable: false),
                    node_id = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    env_type = table.Column<int>(type: "int", nullable: true),
                    env_name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    env_var_id = table.Column<long>(type: "bigint", nullable: true),
                    owner = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    owner_type = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    create_date = table.Column<DateTime>(type: "datetime", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tb_sys_binding_var", x => x.id);
                });

            // The three owner indexes are non-unique and allow NULL, so many rows may share an
            // owner. They come after all the CreateTable calls because each needs its table to
            // exist.
            migrationBuilder.CreateIndex(
                name: "IX_tb_sys_api_mapping_owner",
                table: "tb_sys_api_mapping",
                column: "owner");

            migrationBuilder.CreateIndex(
                name: "IX_tb_sys_api_param_owner",
                table: "tb_sys_api_param",
                column: "owner");

            migrationBuilder.CreateIndex(
                name: "IX_tb_sys_binding_var_owner",
                table: "tb_sys_binding_var",
                column: "owner");

            // Deleting any row with id -1004 before inserting it lets the migration run on a
            // database that already holds that category without a duplicate key. When no such row
            // exists, the delete affects nothing.
            migrationBuilder.DeleteData(
                table: "tb_sys_category",
                keyColumn: "id",
                keyValue: -1004);

            // GETDATE() is the database server's local time when the migration runs. The
            // path is the row's own id followed by a slash, under parent -1. The seq of -4 places
            // this category before the one that gets seq 0.
            migrationBuilder.Sql(@"INSERT INTO tb_sys_category(id, parent_id, category_type, seq, category_name, is_active, full_path, create_user, create_date)
VALUES (-1004, -1, 1, -4, N'API数据', 1, '-1004/', 2, GETDATE());");

            // The same delete-then-insert is used for -1003. Both seeded rows share category_type
            // 1, is_active 1 and create_user 2, and differ only in id, seq, name and full_path.
            migrationBuilder.DeleteData(
                table: "tb_sys_category",
                keyColumn: "id",
                keyValue: -1003);

            // The N prefix makes the category name a Unicode literal, so its non-ASCII characters
            // are not lost to a code-page conversion on the way in.
            migrationBuilder.Sql(@"INSERT INTO tb_sys_category(id, parent_id, category_type, seq, category_name, is_active, full_path, create_user, create_date)
VALUES (-1003, -1, 1, 0, N'系统数据', 1, '-1003/', 2, GETDATE());");
        }

        /// <summary>
        /// EF Core creates migrations through this public parameterless constructor, and the body
        /// does no setup of its own.
        /// </summary>
        public Update330()
        {
        }
    }
}
