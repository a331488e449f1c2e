/*
 * Extends the workflow schema as an Entity Framework Core migration. It adds nullable columns to
 * the task log, activity and message tables and indexes workflow tasks by instance and previous
 * task. It then backfills existing rows with raw SQL and, last of all, calls a shared helper to
 * build the workflow view.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;
using Renvevio.SqlServer.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Renvevio.Migrations
{
    [DbContext(typeof(SqlServerDbContext))]
    [Migration("20190929062653_Update212")]
    public partial class Update212 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates the dbo schema if it is missing, so every later step that names schema "dbo"
            // has a target.
            migrationBuilder.EnsureSchema("dbo");

            // All new columns are nullable, so existing rows take NULL instead of needing a
            // default value.
            migrationBuilder.AddColumn<string>("opinion_note", "tb_sys_workflow_task_log", "nvarchar(4000)", maxLength: 4000, schema: "dbo", nullable: true);
            migrationBuilder.AddColumn<string>("submission_opinion", "tb_sys_workflow_task_log", "nvarchar(1000)", maxLength: 1000, schema: "dbo", nullable: true);

            migrationBuilder.AddColumn<string>("carbon_copy_id", "tb_sys_workflow_activity", "nvarchar(4000)", maxLength: 4000, schema: "dbo", nullable: true);
            migrationBuilder.AddColumn<string>("carbon_copy_name", "tb_sys_workflow_activity", "nvarchar(4000)", maxLength: 4000, schema: "dbo", nullable: true);
            migrationBuilder.AddColumn<bool>("is_delete", "tb_sys_workflow_activity", "bit", schema: "dbo", nullable: true);
            migrationBuilder.AddColumn<string>("formula_id", "tb_sys_workflow_activity", "nvarchar(4000)", maxLength: 4000, schema: "dbo", nullable: true);
            migrationBuilder.AddColumn<int>("message_target", "tb_sys_workflow_activity", "int", schema: "dbo", nullable: true);
            migrationBuilder.AddColumn<string>("opinion_id", "tb_sys_workflow_activity", "nvarchar(64)", maxLength: 64, schema: "dbo", nullable: true);

            migrationBuilder.AddColumn<string>("task_id", "tb_sys_message", "nvarchar(36)", maxLength: 36, schema: "dbo", nullable: true);
            migrationBuilder.CreateIndex("IX_tb_sys_workflow_task_instance_id", "tb_sys_workflow_task", "instance_id", schema: "dbo");
            migrationBuilder.CreateIndex("IX_tb_sys_workflow_task_prev_id", "tb_sys_workflow_task", "prev_id", schema: "dbo");

            // Sets the new activity flags to 0 on every row. is_batch_submit is not added here, so
            // it must already exist for this statement to succeed.
            migrationBuilder.Sql("UPDATE tb_sys_workflow_activity SET message_target = 0, is_delete = 0, is_batch_submit = 0");
            // Trims each executor and pads it with a leading '0,' and a trailing ',0', so ' 12 '
            // becomes '0,12,0'.
            migrationBuilder.Sql("UPDATE tb_sys_workflow_task set executor = '0,' + RTRIM(LTRIM(executor)) + ',0'");

            // Runs after the column and data changes above, so the view is built against the
            // updated tables.
            DataOperations.CreateViewOfWorkflow_SqlServer(migrationBuilder);
        }
    }
}
