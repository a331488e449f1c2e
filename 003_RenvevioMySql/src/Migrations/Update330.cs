/*
 * Applies one schema step to the MySQL database behind MySqlDbContext, ordered among the other
 * migrations by the timestamp prefix in its Migration id. Up first adds a nullable column to the
 * existing tb_sys_query_formula_source table. It then creates six tables for API calls, API
 * servers, binding environments, API mappings, API parameters and binding variables, each with a
 * primary key on a bigint id. Next it adds non-unique owner indexes to three of those tables.
 * Last, it replaces two seed rows in tb_sys_category by deleting each by key and inserting it
 * again.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.MySql.Migrations
{
	[DbContext(typeof(MySqlDbContext))]
	[Migration("20210313000000_Update330")]
	public partial class Update330 : Migration
	{
		/// <summary>
		/// EF Core runs the operations in the order they are added here, so the new tables and
		/// indexes exist before the category rows are rewritten.
		/// </summary>
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// The column is nullable, so existing rows simply get NULL and no default value is
			// needed; varchar(40) caps stored values at 40 characters.
			migrationBuilder.AddColumn<string>(
				name: "input_binding",
				table: "tb_sys_query_formula_source",
				type: "varchar(40)",
				maxLength: 40,
				nullable: true
			);

			// The bit columns mapped to ulong hold flags such as check_auth and is_async;
			// api_server has the same bigint type as tb_sys_api_server.id, but no foreign key is
			// declared, so the database does not enforce that link.
			migrationBuilder.CreateTable(
				name: "tb_sys_api_call",
				columns: table => new
				{
					id = table.Column<long>(type: "bigint", nullable: false),
					api_server = table.Column<long>(type: "bigint", nullable: false),
					api_code = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
					check_auth = table.Column<ulong>(type: "bit", nullable: false),
					call_mapping_group_id = table.Column<int>(type: "int", nullable: false),
					parent = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: true),
					desp = table.Column<string>(type: "text", maxLength: 1024, nullable: true),
					timeout = table.Column<int>(type: "int", nullable: false),
					failover = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true),
					number_of_retries = table.Column<int>(type: "int", nullable: false),
					first_retry_delay = table.Column<int>(type: "int", nullable: false),
					is_async = table.Column<ulong>(type: "bit", nullable: false),
					poll_interval = table.Column<int>(type: "int", nullable: false),
					cache_key_template = table.Column<string>(type: "longtext", nullable: true),
					owner = table.Column<int>(type: "int", nullable: false),
					create_date = table.Column<int>(type: "int", nullable: false),
					create_time = table.Column<DateTime>(type: "datetime", nullable: false)
				},
				constraints: table =>
				{
					// The key on id is the only constraint declared for this table.
					table.PrimaryKey("PK_tb_sys_api_call", x => x.id);
				});

			// owner is bigint here, while tb_sys_api_call declares its owner as int.
			migrationBuilder.CreateTable(
				name: "tb_sys_api_server",
				columns: table => new
				{
					id = table.Column<long>(type: "bigint", nullable: false),
					service_name = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
					check_auth = table.Column<ulong>(type: "bit", nullable: false),
					owner = table.Column<long>(type: "bigint", nullable: false),
					is_active = table.Column<ulong>(type: "bit", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_tb_sys_api_server", x => x.id);
				});

			// parent_id is nullable, so a row may carry no parent value at all.
			migrationBuilder.CreateTable(
				name: "tb_sys_binding_env",
				columns: table => new
				{
					id = table.Column<long>(type: "bigint", nullable: false),
					parent_id = table.Column<long>(type: "bigint", nullable: true),
					is_active = table.Column<ulong>(type: "bit", nullable: false),
					binding_group_id = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_tb_sys_binding_env", x => x.id);
				});

			// data_type and direction are stored as plain int codes, and nothing in this migration
			// defines what each value means.
			migrationBuilder.CreateTable(
				name: "tb_sys_api_mapping",
				columns: table => new
				{
					id = table.Column<long>(type: "bigint", nullable: false),
					owner = table.Column<long>(type: "bigint", nullable: false),
					mapping_name = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
					source_name = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
					data_type = table.Column<int>(type: "int", nullable: false),
					direction = table.Column<int>(type: "int", nullable: false)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_tb_sys_api_mapping", x => x.id);
				});

			// value_formula is limited to 256 characters, while source_binding is longtext and has
			// no declared length limit.
			migrationBuilder.CreateTable(
				name: "tb_sys_api_param",
				columns: table => new
				{
					id = table.Column<long>(type: "bigint", nullable: false),
					owner = table.Column<long>(type: "bigint", nullable: false),
					is_required = table.Column<ulong>(type: "bit", nullable: false),
					data_type = table.Column<int>(type: "int", nullable: false),
					param_key = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
					input_value = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
					directon = table.Column<int>(type: "int", nullable: false),
					seq_no = table.Column<int>(type: "int", nullable: false),
					value_formula = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: true),
					source_binding = table.Column<string>(type: "longtext", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_tb_sys_api_param", x => x.id);
				});

			// data_type is nullable here, unlike the data_type columns in tb_sys_api_mapping and
			// tb_sys_api_param; source_name is a bigint rather than text.
			migrationBuilder.CreateTable(
				name: "tb_sys_binding_var",
				columns: table => new
				{
					id = table.Column<long>(type: "bigint", nullable: false),
					owner = table.Column<long>(type: "bigint", nullable: false),
					seq_no = table.Column<int>(type: "int", nullable: false),
					column_name = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
					data_type = table.Column<int>(type: "int", nullable: true),
					default_value = table.Column<string>(type: "longtext", nullable: true),
					source_name = table.Column<long>(type: "bigint", nullable: true),
					source_field = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true),
					value_formula = table.Column<string>(type: "longtext", nullable: true),
					start_section = table.Column<DateTime>(type: "datetime", nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_tb_sys_binding_var", x => x.id);
				});

			// These owner indexes are non-unique, so many rows can share one owner while lookups
			// by owner avoid a full table scan.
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

			// Deleting by key first keeps the insert below from colliding with an existing -1004
			// row; if there is no such row, the delete affects nothing.
			migrationBuilder.DeleteData(
				table: "tb_sys_category",
				keyColumn: "id",
				keyValue: -1004);

			// create_date comes from DateTime.Now when the migration is applied, so it reflects
			// the local clock of the machine running it; full_path is the id followed by a slash,
			// e.g. -1004/.
			migrationBuilder.InsertData(
				table: "tb_sys_category",
				columns: new[] { "id", "parent_id", "category_type", "seq", "category_name", "is_active", "full_path", "create_user", "create_date" },
				values: new object[] { -1004, -1, 1, -4, "API数据", true, "-1004/", 2, DateTime.Now });

			// The same delete-then-insert pattern resets row -1003.
			migrationBuilder.DeleteData(
				table: "tb_sys_category",
				keyColumn: "id",
				keyValue: -1003);

			// seq is 0 here and -4 for row -1004, so an ascending sort on seq lists -1004 before
			// -1003.
			migrationBuilder.InsertData(
				table: "tb_sys_category",
				columns: new[] { "id", "parent_id", "category_type", "seq", "category_name", "is_active", "full_path", "create_user", "create_date" },
				values: new object[] { -1003, -1, 1, 0, "系统数据", true, "-1003/", 2, DateTime.Now });
		}
	}
}
