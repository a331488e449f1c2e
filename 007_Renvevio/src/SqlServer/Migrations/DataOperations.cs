using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.SqlServer.Migrations
{
    /// <summary>
    /// SQL Server data steps shared by the upgrade migrations. The view, function and department
    /// template steps are not in the sources: they refuse to run rather than let a migration record
    /// itself as applied without them.
    /// </summary>
    public static class DataOperations
    {
        public static void CreateViewOfUser_SqlServer(MigrationBuilder migrationBuilder) => NotAvailable(nameof(CreateViewOfUser_SqlServer));

        public static void CreateViewOfDepartment_SqlServer(MigrationBuilder migrationBuilder) => NotAvailable(nameof(CreateViewOfDepartment_SqlServer));

        public static void CreateViewOfWorkflow_SqlServer(MigrationBuilder migrationBuilder) => NotAvailable(nameof(CreateViewOfWorkflow_SqlServer));

        public static void UpdateViewOfUser_SqlServer(MigrationBuilder migrationBuilder) => NotAvailable(nameof(UpdateViewOfUser_SqlServer));

        public static void UpdateViewOfDept_SqlServer(MigrationBuilder migrationBuilder) => NotAvailable(nameof(UpdateViewOfDept_SqlServer));

        public static void InitializeFunction_SqlServer(MigrationBuilder migrationBuilder) => NotAvailable(nameof(InitializeFunction_SqlServer));

        public static void CreateTemplateofDept_SqlServer(MigrationBuilder migrationBuilder) => NotAvailable(nameof(CreateTemplateofDept_SqlServer));

        /// <summary>
        /// Empties the scheduler's tables, children before the triggers and jobs they reference;
        /// the scheduler registers its jobs again when it starts.
        /// </summary>
        public static void ClearQuartzRecords(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"DELETE FROM tb_sys_qrtz_fired_triggers;
DELETE FROM tb_sys_qrtz_simple_triggers;
DELETE FROM tb_sys_qrtz_simprop_triggers;
DELETE FROM tb_sys_qrtz_cron_triggers;
DELETE FROM tb_sys_qrtz_blob_triggers;
DELETE FROM tb_sys_qrtz_triggers;
DELETE FROM tb_sys_qrtz_job_details;
DELETE FROM tb_sys_qrtz_paused_trigger_grps;
DELETE FROM tb_sys_qrtz_scheduler_state;
DELETE FROM tb_sys_qrtz_locks;
DELETE FROM tb_sys_qrtz_calendars;", suppressTransaction: false);
        }

        private static void NotAvailable(string step)
        {
            throw new NotSupportedException($"The migration step {step} is not available.");
        }
    }
}
