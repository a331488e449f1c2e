/*
 * Reverses the initial schema on an Oracle database by dropping each table it names, through
 * Entity Framework Core's migration pipeline. Down records one drop operation per table on the
 * builder it receives, and the provider later turns those operations into SQL that runs in the
 * same order. The list is sorted by name, except for three tables moved to the end, and that
 * placement is the one ordering the code depends on.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Oracle.EntityFrameworkCore.Metadata;

namespace Renvevio.Oracle.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Entity Framework Core calls Down when the database is migrated to a point before this
        /// migration, such as a target of 0. The method only records operations, so nothing reaches
        /// the database until the migration runner executes them. Oracle commits each DROP TABLE on
        /// its own, so a failure partway through leaves the earlier tables already gone rather than
        /// rolled back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No schema is passed, so each name resolves in the default schema of the connected
            // Oracle user, and running Down as a different user targets that user's tables. A
            // table that does not exist makes its drop fail and stops all the drops after it.
            migrationBuilder.DropTable("tb_sys_category");
            migrationBuilder.DropTable("tb_sys_classification");
            migrationBuilder.DropTable("tb_sys_classification_node");
            migrationBuilder.DropTable("tb_sys_combine_view");
            migrationBuilder.DropTable("tb_sys_combine_view_field");
            migrationBuilder.DropTable("tb_sys_combine_view_output");
            migrationBuilder.DropTable("tb_sys_combine_view_source");
            migrationBuilder.DropTable("tb_sys_command");
            migrationBuilder.DropTable("tb_sys_control");
            migrationBuilder.DropTable("tb_sys_control_relation");
            migrationBuilder.DropTable("tb_sys_control_source");
            migrationBuilder.DropTable("tb_sys_dataspec_check");
            migrationBuilder.DropTable("tb_sys_dataspec_check_node");
            migrationBuilder.DropTable("tb_sys_dataspec_combo");
            migrationBuilder.DropTable("tb_sys_dataspec_combo_node");
            migrationBuilder.DropTable("tb_sys_dataspec_datetime");
            migrationBuilder.DropTable("tb_sys_dataspec_list");
            migrationBuilder.DropTable("tb_sys_dataspec_list_field");
            migrationBuilder.DropTable("tb_sys_dataspec_list_relation");
            migrationBuilder.DropTable("tb_sys_dataspec_list_source");
            migrationBuilder.DropTable("tb_sys_dataspec_progress");
            migrationBuilder.DropTable("tb_sys_dataspec_score");
            migrationBuilder.DropTable("tb_sys_dataspec_serial");
            migrationBuilder.DropTable("tb_sys_dataspec_serial_log");
            migrationBuilder.DropTable("tb_sys_dataspec_serial_rule");
            migrationBuilder.DropTable("tb_sys_dataspec_serial_set");
            migrationBuilder.DropTable("tb_sys_dataspec_summary");
            migrationBuilder.DropTable("tb_sys_dataspec_switch");
            migrationBuilder.DropTable("tb_sys_dataspec_tree");
            migrationBuilder.DropTable("tb_sys_dataspec_tree_field");
            migrationBuilder.DropTable("tb_sys_dataspec_tree_relation");
            migrationBuilder.DropTable("tb_sys_dataspec_tree_source");
            migrationBuilder.DropTable("tb_sys_datatype");
            migrationBuilder.DropTable("tb_sys_dept");
            migrationBuilder.DropTable("tb_sys_email");
            migrationBuilder.DropTable("tb_sys_error_log");
            migrationBuilder.DropTable("tb_sys_fun");
            migrationBuilder.DropTable("tb_sys_fun_param");
            migrationBuilder.DropTable("tb_sys_fun_type");
            migrationBuilder.DropTable("tb_sys_identity_user_claim");
            migrationBuilder.DropTable("tb_sys_identity_user_token");
            migrationBuilder.DropTable("tb_sys_information");
            migrationBuilder.DropTable("tb_sys_information_field");
            migrationBuilder.DropTable("tb_sys_largefile");
            migrationBuilder.DropTable("tb_sys_link_object_collection");
            migrationBuilder.DropTable("tb_sys_link_object_column");
            migrationBuilder.DropTable("tb_sys_link_server");
            migrationBuilder.DropTable("tb_sys_link_server_registration");
            migrationBuilder.DropTable("tb_sys_log");
            migrationBuilder.DropTable("tb_sys_message");
            migrationBuilder.DropTable("tb_sys_mutable_name");
            // These upper-case names sit where a case-insensitive sort places them among the
            // lower-case ones. The provider quotes identifiers, so each string must keep the exact
            // case the table was created with. In Oracle a lower-cased version of one of these
            // names would refer to a different table.
            migrationBuilder.DropTable("TB_SYS_QRTZ_BLOB_TRIGGERS");
            migrationBuilder.DropTable("TB_SYS_QRTZ_CALENDARS");
            migrationBuilder.DropTable("TB_SYS_QRTZ_CRON_TRIGGERS");
            migrationBuilder.DropTable("TB_SYS_QRTZ_FIRED_TRIGGERS");
            migrationBuilder.DropTable("TB_SYS_QRTZ_LOCKS");
            migrationBuilder.DropTable("TB_SYS_QRTZ_PAUSED_TRIGGER_GRPS");
            migrationBuilder.DropTable("TB_SYS_QRTZ_SCHEDULER_STATE");
            migrationBuilder.DropTable("TB_SYS_QRTZ_SIMPLE_TRIGGERS");
            migrationBuilder.DropTable("TB_SYS_QRTZ_SIMPROP_TRIGGERS");
            migrationBuilder.DropTable("tb_sys_query_formula");
            migrationBuilder.DropTable("tb_sys_query_formula_field");
            migrationBuilder.DropTable("tb_sys_query_formula_relation");
            migrationBuilder.DropTable("tb_sys_query_formula_source");
            migrationBuilder.DropTable("tb_sys_role");
            migrationBuilder.DropTable("tb_sys_role_org");
            migrationBuilder.DropTable("tb_sys_sequence");
            migrationBuilder.DropTable("tb_sys_setting");
            migrationBuilder.DropTable("tb_sys_smallfile");
            migrationBuilder.DropTable("tb_sys_stored_procedure");
            migrationBuilder.DropTable("tb_sys_stored_procedure_param");
            migrationBuilder.DropTable("tb_sys_strategy");
            migrationBuilder.DropTable("tb_sys_strategy_chart");
            migrationBuilder.DropTable("tb_sys_strategy_chart_source");
            migrationBuilder.DropTable("tb_sys_strategy_chart_source_field");
            migrationBuilder.DropTable("tb_sys_strategy_chart_source_relation");
            migrationBuilder.DropTable("tb_sys_strategy_chart_source_sort_order");
            migrationBuilder.DropTable("tb_sys_strategy_chart_source_table");
            migrationBuilder.DropTable("tb_sys_strategy_dataspec");
            migrationBuilder.DropTable("tb_sys_strategy_link");
            migrationBuilder.DropTable("tb_sys_strategy_link_target");
            migrationBuilder.DropTable("tb_sys_strategy_link_target_node");
            migrationBuilder.DropTable("tb_sys_strategy_permission");
            migrationBuilder.DropTable("tb_sys_template");
            // tb_sys_template_action is not dropped at its sorted place between tb_sys_template
            // and this node table. It is held back near the end, so it is dropped after every
            // other template table.
            migrationBuilder.DropTable("tb_sys_template_action_node");
            migrationBuilder.DropTable("tb_sys_template_code");
            migrationBuilder.DropTable("tb_sys_template_code_node");
            migrationBuilder.DropTable("tb_sys_template_connect");
            migrationBuilder.DropTable("tb_sys_template_connect_node");
            migrationBuilder.DropTable("tb_sys_template_email");
            migrationBuilder.DropTable("tb_sys_template_field");
            migrationBuilder.DropTable("tb_sys_template_field_code");
            migrationBuilder.DropTable("tb_sys_template_field_condition");
            migrationBuilder.DropTable("tb_sys_template_field_spec");
            migrationBuilder.DropTable("tb_sys_template_file");
            migrationBuilder.DropTable("tb_sys_template_hyperlink");
            migrationBuilder.DropTable("tb_sys_template_hyperlink_node");
            migrationBuilder.DropTable("tb_sys_template_label");
            migrationBuilder.DropTable("tb_sys_template_link_relation");
            migrationBuilder.DropTable("tb_sys_template_mobile_field");
            migrationBuilder.DropTable("tb_sys_template_mobile_layout");
            migrationBuilder.DropTable("tb_sys_template_mobile_style");
            migrationBuilder.DropTable("tb_sys_template_permission");
            migrationBuilder.DropTable("tb_sys_template_style_action");
            migrationBuilder.DropTable("tb_sys_template_table");
            migrationBuilder.DropTable("tb_sys_token");
            migrationBuilder.DropTable("tb_sys_update_formula");
            migrationBuilder.DropTable("tb_sys_update_formula_field");
            migrationBuilder.DropTable("tb_sys_update_formula_relation");
            migrationBuilder.DropTable("tb_sys_update_formula_source");
            migrationBuilder.DropTable("tb_sys_user");
            migrationBuilder.DropTable("tb_sys_user_org");
            migrationBuilder.DropTable("tb_sys_user_property");
            migrationBuilder.DropTable("tb_sys_user_role");
            migrationBuilder.DropTable("tb_sys_view");
            migrationBuilder.DropTable("tb_sys_view_field");
            // Each string yields one drop, so a name listed twice would fail on its second drop,
            // because the table is already gone, and the rest of the list would not run.
            migrationBuilder.DropTable("tb_sys_view_source");
            migrationBuilder.DropTable("tb_sys_view_source_relation");
            migrationBuilder.DropTable("tb_sys_warning");
            migrationBuilder.DropTable("tb_sys_warning_field");
            migrationBuilder.DropTable("tb_sys_warning_relation");
            migrationBuilder.DropTable("tb_sys_warning_source");
            migrationBuilder.DropTable("tb_sys_workflow");
            migrationBuilder.DropTable("tb_sys_workflow_activity");
            migrationBuilder.DropTable("tb_sys_workflow_direction");
            migrationBuilder.DropTable("tb_sys_workflow_instance");
            migrationBuilder.DropTable("tb_sys_workflow_permission");
            migrationBuilder.DropTable("tb_sys_workflow_task");
            migrationBuilder.DropTable("tb_sys_workflow_task_log");
            migrationBuilder.DropTable("tb_sys_workflow_transmission");
            // These three come last, out of name order. In Oracle a plain DROP TABLE fails while
            // another table still has a foreign key that references it, so a referenced table must
            // be dropped after every table that points at it. Keeping TB_SYS_QRTZ_TRIGGERS after
            // the trigger tables listed above follows that rule. If those tables hold such keys,
            // moving it earlier would make Down stop midway with only part of the schema removed.
            migrationBuilder.DropTable("TB_SYS_QRTZ_TRIGGERS");
            // Dropped after every other tb_sys_template table, including
            // tb_sys_template_action_node, so any of them that refers to this table is already
            // gone by this point.
            migrationBuilder.DropTable("tb_sys_template_action");
            // Dropped last, after TB_SYS_QRTZ_TRIGGERS. A new table that references this one must
            // be dropped before this line. Any new table that others reference must likewise go
            // after its dependents rather than into its sorted place.
            migrationBuilder.DropTable("TB_SYS_QRTZ_JOB_DETAILS");
        }
    }
}
