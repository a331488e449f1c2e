/*
 * Reverts the schema that this EF Core migration sets up by dropping each tb_sys_ table, which
 * removes the table together with every row stored in it. Down runs when the database is rolled
 * back to a state before this migration, for example with dotnet ef database update naming an
 * earlier migration. Each DropTable call only records a drop operation on the MigrationBuilder,
 * and EF Core then executes the recorded operations in the order they were added. Most tables are
 * dropped in alphabetical order, and a short run of tables is left for the very end.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Postgre.Initialize
{
    public partial class init : Migration
    {
        /// <summary>
        /// Every table is dropped by name only, with no schema argument, so each drop targets the
        /// default schema of the connection the migration runs on. Nothing here copies or saves the
        /// data first, so rolling back removes every row in these tables.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The order of the calls below matters whenever one table holds a foreign key to
            // another. A plain DROP TABLE fails while another table still references the one being
            // dropped, so a referencing table has to be dropped before the table it points to.
            // When a table is added to this list, place it with that rule in mind.
            migrationBuilder.DropTable(
                name: "tb_sys_api_mapping");

            migrationBuilder.DropTable(
                name: "tb_sys_api_param");

            migrationBuilder.DropTable(
                name: "tb_sys_api_server");

            migrationBuilder.DropTable(
                name: "tb_sys_binding_var");

            migrationBuilder.DropTable(
                name: "tb_sys_category");

            migrationBuilder.DropTable(
                name: "tb_sys_classification");

            migrationBuilder.DropTable(
                name: "tb_sys_classification_node");

            migrationBuilder.DropTable(
                name: "tb_sys_combine_view");

            migrationBuilder.DropTable(
                name: "tb_sys_combine_view_field");

            migrationBuilder.DropTable(
                name: "tb_sys_combine_view_output");

            migrationBuilder.DropTable(
                name: "tb_sys_combine_view_source");

            migrationBuilder.DropTable(
                name: "tb_sys_command");

            migrationBuilder.DropTable(
                name: "tb_sys_control");

            migrationBuilder.DropTable(
                name: "tb_sys_control_relation");

            migrationBuilder.DropTable(
                name: "tb_sys_control_source");

            // The four cronjob tables are dropped next to each other because of their shared
            // prefix. Their position is still subject to the same rule: any table they reference
            // must be dropped later in this method.
            migrationBuilder.DropTable(
                name: "tb_sys_cronjob");

            migrationBuilder.DropTable(
                name: "tb_sys_cronjob_log");

            migrationBuilder.DropTable(
                name: "tb_sys_cronjob_node");

            migrationBuilder.DropTable(
                name: "tb_sys_cronjob_trigger");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_check");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_check_node");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_combo");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_combo_node");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_datetime");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_list");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_list_field");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_list_relation");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_list_source");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_progress");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_score");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_serial");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_serial_log");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_serial_rule");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_serial_set");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_summary");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_switch");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_tree");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_tree_field");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_tree_relation");

            migrationBuilder.DropTable(
                name: "tb_sys_dataspec_tree_source");

            migrationBuilder.DropTable(
                name: "tb_sys_datatype");

            migrationBuilder.DropTable(
                name: "tb_sys_dept");

            migrationBuilder.DropTable(
                name: "tb_sys_email");

            migrationBuilder.DropTable(
                name: "tb_sys_error_log");

            migrationBuilder.DropTable(
                name: "tb_sys_fun");

            migrationBuilder.DropTable(
                name: "tb_sys_fun_param");

            migrationBuilder.DropTable(
                name: "tb_sys_fun_type");

            // The identity claim and token tables are dropped here, well before tb_sys_user
            // further down. That order keeps working if they hold a key to the user table, because
            // the referencing rows disappear first.
            migrationBuilder.DropTable(
                name: "tb_sys_identity_user_claim");

            migrationBuilder.DropTable(
                name: "tb_sys_identity_user_token");

            migrationBuilder.DropTable(
                name: "tb_sys_information");

            migrationBuilder.DropTable(
                name: "tb_sys_information_field");

            migrationBuilder.DropTable(
                name: "tb_sys_largefile");

            migrationBuilder.DropTable(
                name: "tb_sys_link_object_collection");

            migrationBuilder.DropTable(
                name: "tb_sys_link_object_column");

            migrationBuilder.DropTable(
                name: "tb_sys_link_server");

            migrationBuilder.DropTable(
                name: "tb_sys_link_server_registration");

            migrationBuilder.DropTable(
                name: "tb_sys_log");

            migrationBuilder.DropTable(
                name: "tb_sys_login_provider");

            migrationBuilder.DropTable(
                name: "tb_sys_message");

            migrationBuilder.DropTable(
                name: "tb_sys_mutable_name");

            migrationBuilder.DropTable(
                name: "tb_sys_namevalue_zhcn");

            // Most of the qrtz tables, such as the blob, cron, simple and simprop trigger tables,
            // are dropped in this alphabetical block. tb_sys_qrtz_triggers and
            // tb_sys_qrtz_job_details are not in this block and are dropped at the end of the
            // method. If one of those two is moved up into this block, any table that still
            // references it would block the drop.
            migrationBuilder.DropTable(
                name: "tb_sys_qrtz_blob_triggers");

            migrationBuilder.DropTable(
                name: "tb_sys_qrtz_calendars");

            migrationBuilder.DropTable(
                name: "tb_sys_qrtz_cron_triggers");

            migrationBuilder.DropTable(
                name: "tb_sys_qrtz_fired_triggers");

            migrationBuilder.DropTable(
                name: "tb_sys_qrtz_locks");

            migrationBuilder.DropTable(
                name: "tb_sys_qrtz_paused_trigger_grps");

            migrationBuilder.DropTable(
                name: "tb_sys_qrtz_scheduler_state");

            migrationBuilder.DropTable(
                name: "tb_sys_qrtz_simple_triggers");

            migrationBuilder.DropTable(
                name: "tb_sys_qrtz_simprop_triggers");

            migrationBuilder.DropTable(
                name: "tb_sys_query_formula");

            migrationBuilder.DropTable(
                name: "tb_sys_query_formula_field");

            migrationBuilder.DropTable(
                name: "tb_sys_query_formula_relation");

            migrationBuilder.DropTable(
                name: "tb_sys_query_formula_source");

            migrationBuilder.DropTable(
                name: "tb_sys_role");

            migrationBuilder.DropTable(
                name: "tb_sys_role_org");

            migrationBuilder.DropTable(
                name: "tb_sys_sequence");

            migrationBuilder.DropTable(
                name: "tb_sys_setting");

            migrationBuilder.DropTable(
                name: "tb_sys_smallfile");

            migrationBuilder.DropTable(
                name: "tb_sys_stored_procedure");

            migrationBuilder.DropTable(
                name: "tb_sys_stored_procedure_param");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy_chart");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy_chart_source");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy_chart_source_field");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy_chart_source_relation");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy_chart_source_sort_order");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy_chart_source_table");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy_dataspec");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy_link");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy_link_target");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy_link_target_node");

            migrationBuilder.DropTable(
                name: "tb_sys_strategy_permission");

            migrationBuilder.DropTable(
                name: "tb_sys_template");

            // tb_sys_template_action_node is dropped here, while tb_sys_template_action itself
            // waits until near the end of the method. Any table that refers to template actions is
            // therefore already gone by the time the action table is removed.
            migrationBuilder.DropTable(
                name: "tb_sys_template_action_node");

            migrationBuilder.DropTable(
                name: "tb_sys_template_code");

            migrationBuilder.DropTable(
                name: "tb_sys_template_code_node");

            migrationBuilder.DropTable(
                name: "tb_sys_template_connect");

            migrationBuilder.DropTable(
                name: "tb_sys_template_connect_node");

            migrationBuilder.DropTable(
                name: "tb_sys_template_email");

            migrationBuilder.DropTable(
                name: "tb_sys_template_field");

            migrationBuilder.DropTable(
                name: "tb_sys_template_field_code");

            migrationBuilder.DropTable(
                name: "tb_sys_template_field_condition");

            migrationBuilder.DropTable(
                name: "tb_sys_template_field_spec");

            migrationBuilder.DropTable(
                name: "tb_sys_template_file");

            migrationBuilder.DropTable(
                name: "tb_sys_template_hyperlink");

            migrationBuilder.DropTable(
                name: "tb_sys_template_hyperlink_node");

            migrationBuilder.DropTable(
                name: "tb_sys_template_label");

            migrationBuilder.DropTable(
                name: "tb_sys_template_link_relation");

            migrationBuilder.DropTable(
                name: "tb_sys_template_mobile_field");

            migrationBuilder.DropTable(
                name: "tb_sys_template_mobile_layout");

            migrationBuilder.DropTable(
                name: "tb_sys_template_mobile_style");

            migrationBuilder.DropTable(
                name: "tb_sys_template_permission");

            migrationBuilder.DropTable(
                name: "tb_sys_template_style_action");

            migrationBuilder.DropTable(
                name: "tb_sys_template_table");

            migrationBuilder.DropTable(
                name: "tb_sys_token");

            migrationBuilder.DropTable(
                name: "tb_sys_update_formula");

            migrationBuilder.DropTable(
                name: "tb_sys_update_formula_field");

            migrationBuilder.DropTable(
                name: "tb_sys_update_formula_relation");

            migrationBuilder.DropTable(
                name: "tb_sys_update_formula_source");

            // tb_sys_user is dropped before tb_sys_user_org, tb_sys_user_property and
            // tb_sys_user_role. That sequence only succeeds as long as none of those three tables
            // has a foreign key to tb_sys_user. Adding such a key later would require moving this
            // drop below them.
            migrationBuilder.DropTable(
                name: "tb_sys_user");

            migrationBuilder.DropTable(
                name: "tb_sys_user_org");

            migrationBuilder.DropTable(
                name: "tb_sys_user_property");

            migrationBuilder.DropTable(
                name: "tb_sys_user_role");

            migrationBuilder.DropTable(
                name: "tb_sys_view");

            migrationBuilder.DropTable(
                name: "tb_sys_view_field");

            migrationBuilder.DropTable(
                name: "tb_sys_view_source");

            migrationBuilder.DropTable(
                name: "tb_sys_view_source_relation");

            migrationBuilder.DropTable(
                name: "tb_sys_warning");

            migrationBuilder.DropTable(
                name: "tb_sys_warning_field");

            migrationBuilder.DropTable(
                name: "tb_sys_warning_relation");

            migrationBuilder.DropTable(
                name: "tb_sys_warning_source");

            migrationBuilder.DropTable(
                name: "tb_sys_workflow");

            migrationBuilder.DropTable(
                name: "tb_sys_workflow_activity");

            migrationBuilder.DropTable(
                name: "tb_sys_workflow_direction");

            migrationBuilder.DropTable(
                name: "tb_sys_workflow_instance");

            migrationBuilder.DropTable(
                name: "tb_sys_workflow_permission");

            migrationBuilder.DropTable(
                name: "tb_sys_workflow_task");

            migrationBuilder.DropTable(
                name: "tb_sys_workflow_task_log");

            migrationBuilder.DropTable(
                name: "tb_sys_workflow_transmission");

            // From here to the end are the tables kept out of the alphabetical sequence above, so
            // they are dropped after everything else. Because they come last, every table dropped
            // earlier that may point at them is already gone. Moving one of them earlier can make
            // the rollback stop partway with a constraint error.
            migrationBuilder.DropTable(
                name: "tb_sys_api_call");

            // tb_sys_binding_env is dropped only after tb_sys_binding_var, which was removed
            // earlier in the alphabetical block. This keeps the env table present for as long as
            // the var table exists.
            migrationBuilder.DropTable(
                name: "tb_sys_binding_env");

            // tb_sys_qrtz_triggers follows all of the other qrtz trigger tables dropped earlier,
            // including the cron, simple, simprop, blob and fired trigger tables. It must also
            // come before tb_sys_qrtz_job_details, which is the last drop in this method.
            migrationBuilder.DropTable(
                name: "tb_sys_qrtz_triggers");

            // tb_sys_template_action is dropped after tb_sys_template_action_node and
            // tb_sys_template_style_action, both removed earlier. This follows the same pattern as
            // the other deferred tables, where the table that child tables may point at goes after
            // them.
            migrationBuilder.DropTable(
                name: "tb_sys_template_action");

            // tb_sys_qrtz_job_details is the final operation, so it is the last table left
            // standing during the rollback. Keep any new table that references it above this call.
            // If a drop earlier in the list fails, any later operations in this method, including
            // this one, do not run.
            migrationBuilder.DropTable(
                name: "tb_sys_qrtz_job_details");
        }
    }
}
