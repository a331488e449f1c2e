using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Postgre.Migrations
{
    /// <summary>
    /// Data and view steps the PostgreSQL migrations share.
    /// </summary>
    internal static class DataOperations
    {
        /// <summary>
        /// Adds the task's flowend column to the end of every view of this schema that reads the
        /// workflow task log and does not show flowend yet (PostgreSQL only lets CREATE OR REPLACE
        /// VIEW append columns). The view keeps its name and earlier columns.
        /// </summary>
        public static void Postgre_UpdateViewOfWorkflow_AddFlowEnd(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"do $$
declare
    v record;
begin
    for v in select distinct u.view_schema, u.view_name
             from information_schema.view_table_usage u
             where u.table_name = 'tb_sys_workflow_task_log' and u.view_schema = current_schema()
    loop
        if position('flowend' in pg_get_viewdef(format('%I.%I', v.view_schema, v.view_name)::regclass)) = 0 then
            execute format('CREATE OR REPLACE VIEW %I.%I AS %s',
                v.view_schema, v.view_name,
                regexp_replace(rtrim(pg_get_viewdef(format('%I.%I', v.view_schema, v.view_name)::regclass), '; '),
                    '\s+FROM\s', ', task.flowend AS flowend FROM '));
        end if;
    end loop;
end $$;", false);
        }
    }
}
