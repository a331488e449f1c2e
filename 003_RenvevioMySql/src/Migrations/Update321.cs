/*
 * Moves per-owner history filters off template permission rows into standalone command rows, then
 * links each permission back to its command by id. Two new integer columns are added, filled with
 * 0 and only then made NOT NULL, so existing rows meet the constraint. The filter text is copied
 * out with ids taken from a sequence row, permissions are joined to the new commands, and only
 * after that are the old filter columns dropped.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.MySql.Migrations
{
    [DbContext(typeof(MySqlDbContext))]
    [Migration("20210108000000_Update321")]
    public partial class Update321 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "view_filter_id",
                table: "tb_sys_template_permission",
                type: "int",
                nullable: true
                );

            // Rows must hold a value before the NOT NULL change. 0 stays on rows the later join
            // does not match.
            migrationBuilder.Sql("UPDATE tb_sys_template_permission SET view_filter_id = 0;");

            migrationBuilder.Sql("ALTER TABLE tb_sys_template_permission MODIFY view_filter_id INT NOT NULL;");

            migrationBuilder.AddColumn<int>(
                name: "template_id",
                table: "tb_sys_command",
                type: "int",
                nullable: true
                );

            // Existing commands get template_id 0, the same value the inserted rows receive below.
            migrationBuilder.Sql("UPDATE tb_sys_command SET template_id = 0;");

            migrationBuilder.Sql("ALTER TABLE tb_sys_command MODIFY template_id INT NOT NULL;");

            // Ids continue from seq of sequence row 10, or from 100 if that row is absent. With
            // seq 250 and three distinct filters, the new ids are 251, 252 and 253, and seq
            // becomes 253. Null or empty filters are not copied, and seq is never set below 100.
            migrationBuilder.Sql("SET @created := current_date();\r\n"+
                "SET @num := 100;\r\n"+
                "SET @sid := 10;\r\n"+
                "SET @row_number := 0;\r\n\r\n"+
                "SELECT @num := seq FROM tb_sys_sequence WHERE id = @sid;\r\n"+
                "-- transfer fitler expression to command\r\n"+
                "INSERT INTO tb_sys_command(id,owner_id,base_type,filter,raw_filter,ast_filter,ast_command,create_user,create_date,ref_field,template_id)\r\n"+
                "SELECT \r\n"+
                "(@row_number := @row_number + 1) + @num as id,\r\n"+
                "s.owner_id,\r\n"+
                "3 AS base_type,\r\n"+
                "s.history_filter AS filter,\r\n"+
                "s.raw_history_filter AS raw_filter,\r\n"+
                "null AS ast_filter,\r\n"+
                "null AS ast_command,\r\n"+
                "2 AS create_user,\r\n"+
                "@created AS create_date,\r\n"+
                "'0,0' AS ref_field,\r\n"+
                "0 AS template_id\r\n"+
                "FROM (SELECT DISTINCT owner_id, history_filter, raw_history_filter FROM tb_sys_template_permission WHERE view_type = 5 AND history_filter != '') s;\r\n"+
                "-- update sequence\r\n"+
                "SELECT @num := max(id) FROM tb_sys_command;\r\n"+
                "UPDATE tb_sys_sequence SET seq = CASE WHEN @num > 100 THEN @num ELSE 100 END WHERE id = @sid;\r\n");

            // Matches on owner and exact filter text, so this must run before the filter columns
            // are dropped.
            migrationBuilder.Sql("UPDATE tb_sys_template_permission d JOIN tb_sys_command s\r\n"+
                "ON d.owner_id = s.owner_id AND d.view_type = 5 AND s.base_type = 3\r\n"+
                "SET d.view_filter_id = s.id\r\n"+
                "WHERE d.history_filter = s.filter;");

            migrationBuilder.CreateIndex(
                name: "IDX_tb_sys_template_permission_owner_id",
                table: "tb_sys_template_permission",
                column: "owner_id");

            // The filter text is now reached through view_filter_id.
            migrationBuilder.DropColumn(
                name: "history_filter",
                table: "tb_sys_template_permission");

            migrationBuilder.DropColumn(
                name: "raw_history_filter",
                table: "tb_sys_template_permission");
        }
    }
}
