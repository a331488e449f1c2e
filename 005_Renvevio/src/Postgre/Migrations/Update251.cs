/*
 * Reverts a schema change by dropping the tb_sys_ tables that Down lists, discarding all their
 * rows with no copy kept. Entity Framework Core calls Down when the database is moved back past
 * this migration. Each DropTable call only queues an operation on the MigrationBuilder, and the
 * queued operations become SQL statements that run in the order they were added. Most tables are
 * dropped in alphabetical order. Three tables, tb_sys_qrtz_triggers, tb_sys_template_action and
 * tb_sys_qrtz_job_details, are held back to the end, after the tables whose names extend theirs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Renvevio;

namespace Renvevio.Postgre.Migrations
{
    public partial class Update251 : Migration
    {
        /// <summary>
        /// Runs only on rollback, and its whole effect lies in the operations it records on the
        /// builder. No table is checked for existence before it is dropped. If a listed table is
        /// already absent, the generated DROP TABLE fails and the rollback stops there.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Names are passed without a schema, so each table is found by its plain name through
            // the connection's search path. Every string must match the created table's name
            // exactly. Changing one would target a different table, or no table at all.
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

            // The dataspec tables run from here to tb_sys_dataspec_tree_source in plain
            // alphabetical order, and none of them is held back.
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
                    name: "tb_sys_message");

            migrationBuilder.DropTable(
                    name: "tb_sys_mutable_name");

            // Nine qrtz tables start here and are dropped one after another: blob, calendar, cron,
            // fired, lock, paused group, scheduler state, simple and simprop. tb_sys_qrtz_triggers
            // and tb_sys_qrtz_job_details are kept out of this run and dropped at the very end.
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

            // tb_sys_template itself keeps its alphabetical place ahead of the many
            // tb_sys_template_ tables after it. Of that group, only tb_sys_template_action is
            // moved to the end.
            migrationBuilder.DropTable(
                    name: "tb_sys_template");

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

            // The eight workflow tables close the alphabetical run. After
            // tb_sys_workflow_transmission, only the three held-back tables remain.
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

            // Held back from its alphabetical place after tb_sys_qrtz_simprop_triggers, so it goes
            // after every other qrtz trigger table. PostgreSQL refuses DROP TABLE on a table that
            // another table still references through a foreign key. If those trigger tables point
            // at this one, moving this line earlier would make the rollback fail.
            migrationBuilder.DropTable(
                    name: "tb_sys_qrtz_triggers");

            // Moved past tb_sys_template_action_node and tb_sys_template_style_action, so it goes
            // only after every table whose name extends it is already gone. This follows the same
            // rule as the qrtz trigger table above.
            migrationBuilder.DropTable(
                    name: "tb_sys_template_action");

            // Dropped last of all, after tb_sys_qrtz_triggers and every other qrtz table. Because
            // it is last, no table dropped by this method can still reference it when it goes. Any
            // new drop added to this method should go above this line if its table might refer to
            // this one.
            migrationBuilder.DropTable(
                    name: "tb_sys_qrtz_job_details");

        }
    }
}
