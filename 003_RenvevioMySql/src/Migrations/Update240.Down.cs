/*
 * Rolls the database schema back from version 240. It drops the three mobile template tables,
 * removes the columns added to the workflow task, workflow activity, template, dataspec summary
 * and email tables, and makes the workflow task log deal_date column required again. Entity
 * Framework Core runs this Down method when a rollback passes this migration.
 */
using System;
using Zennemex.Renvevio.MySql;
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.MySql.Migrations
{
    /// <summary>
    /// 升级到240
    /// </summary>
    public partial class Update240 : Migration
    {
        /// <summary>
        /// 向下更新数据表
        /// </summary>
        /// <param name="migrationBuilder"></param>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping each whole table discards every row stored in it, so rolling back and then
            // reapplying the migration does not bring back earlier mobile field, layout or style
            // data.
            migrationBuilder.DropTable(
                name: "tb_sys_template_mobile_field");

            migrationBuilder.DropTable(
                name: "tb_sys_template_mobile_layout");

            migrationBuilder.DropTable(
                name: "tb_sys_template_mobile_style");

            // The task's expired, prompt and urge values are deleted with their columns.
            migrationBuilder.DropColumn(
                name: "is_expired",
                table: "tb_sys_workflow_task");

            migrationBuilder.DropColumn(
                name: "last_prompt",
                table: "tb_sys_workflow_task");

            migrationBuilder.DropColumn(
                name: "last_urge",
                table: "tb_sys_workflow_task");

            // The button, prompt, urge and opinion settings for workflow activities are removed
            // here.
            migrationBuilder.DropColumn(
                name: "back_button",
                table: "tb_sys_workflow_activity");

            migrationBuilder.DropColumn(
                name: "forward_button",
                table: "tb_sys_workflow_activity");

            migrationBuilder.DropColumn(
                name: "is_prompt",
                table: "tb_sys_workflow_activity");

            migrationBuilder.DropColumn(
                name: "is_urge",
                table: "tb_sys_workflow_activity");

            migrationBuilder.DropColumn(
                name: "opinion_title",
                table: "tb_sys_workflow_activity");

            migrationBuilder.DropColumn(
                name: "mobile_display_mode",
                table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "mobile_open_mode",
                table: "tb_sys_template");

            migrationBuilder.DropColumn(
                name: "mobile_subtitle",
                table: "tb_sys_template");

            // The summary ordering in seq and the email name are lost once these columns are
            // dropped.
            migrationBuilder.DropColumn(
                name: "seq",
                table: "tb_sys_dataspec_summary");

            migrationBuilder.DropColumn(
                name: "name",
                table: "tb_sys_email");

            // Restores the NOT NULL rule on deal_date. Any log row that still holds a null
            // deal_date conflicts with this rule, so such rows need a value before the rollback
            // runs.
            migrationBuilder.AlterColumn<DateTime>(
                name: "deal_date",
                table: "tb_sys_workflow_task_log",
                type: "datetime",
                nullable: false,
                oldClrType: typeof(DateTime),
                oldType: "datetime",
                oldNullable: true);
        }
    }
}
