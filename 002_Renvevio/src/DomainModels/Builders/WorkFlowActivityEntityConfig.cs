/*
 * Maps the workflow activity entity onto the tb_sys_workflow_activity table for Entity Framework
 * Core, giving each property an explicit column name and DbType instead of relying on naming
 * conventions. Every property mapping goes through the HasColumn extension together with the
 * injected IDbTypeMapping, so that mapping object, not this class, decides how a DbType becomes a
 * provider column type. Object-valued properties are left out of the model and only their ids are
 * stored, and the key is declared as set by the application.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;
namespace Renvevio.DomainModels.Builders;

public class WorkFlowActivityEntityConfig : IEntityTypeConfiguration<WorkFlowActivityEntity>
{
    /// <summary>
    /// Protected, so a subclass that overrides Configure can map extra columns through the same
    /// mapping.
    /// </summary>
    protected readonly IDbTypeMapping _mapping;
    /// <summary>
    /// The mapping is a constructor argument, so instances have to be created with a mapping rather
    /// than through a parameterless constructor.
    /// </summary>
    public WorkFlowActivityEntityConfig(IDbTypeMapping mapping)
    {
        _mapping = mapping;
    }
    /// <summary>
    /// Virtual, so a derived configuration can extend or replace the column list. EF Core runs it
    /// while building the model, so a change here alters the schema EF expects, not the existing
    /// table.
    /// </summary>
    public virtual void Configure(EntityTypeBuilder<WorkFlowActivityEntity> entityType)
    {
        // None of these calls uses IsRequired, so nullability follows the EF Core convention for
        // each property's CLR type: non-nullable value types such as int and bool become required,
        // and strings stay optional.
        entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32);
        entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32);
        entityType.Property(e => e.Name).HasColumn(_mapping, "activity_name", DbType.String, 64);
        entityType.Property(e => e.Type).HasColumn(_mapping, "activity_type", DbType.Int32);
        entityType.Property(e => e.TemplateId).HasColumn(_mapping, "template_id", DbType.Int32);
        entityType.Property(e => e.TemplateName).HasColumn(_mapping, "template_name", DbType.String, 64);
        entityType.Property(e => e.DealType).HasColumn(_mapping, "deal_type", DbType.Int32);
        entityType.Property(e => e.ExecRightType).HasColumn(_mapping, "execution_type", DbType.Int32);
        // Role, user, area and carbon-copy ids and names are held in string columns of up to 4000
        // characters. Property names often differ from column names, as here where RoleId is
        // stored in execution_id, so renaming a property leaves the column unchanged.
        entityType.Property(e => e.RoleId).HasColumn(_mapping, "execution_id", DbType.String, 4000);
        entityType.Property(e => e.RoleName).HasColumn(_mapping, "execution_name", DbType.String, 4000);
        entityType.Property(e => e.UserIdType).HasColumn(_mapping, "execution_user_type", DbType.Int32);
        entityType.Property(e => e.UserId).HasColumn(_mapping, "execution_user_id", DbType.String, 4000);
        entityType.Property(e => e.NameType).HasColumn(_mapping, "user_name_type", DbType.Int32);
        entityType.Property(e => e.OrgType).HasColumn(_mapping, "department_type", DbType.Int32);
        entityType.Property(e => e.SameRole).HasColumn(_mapping, "is_same_department", DbType.Boolean);
        entityType.Property(e => e.OperAreaType).HasColumn(_mapping, "oper_area_type", DbType.Int32);
        entityType.Property(e => e.OperAreaId).HasColumn(_mapping, "oper_area_id", DbType.String, 4000);
        entityType.Property(e => e.OperAreaName).HasColumn(_mapping, "oper_area_name", DbType.String, 4000);
        entityType.Property(e => e.ViewAreaType).HasColumn(_mapping, "view_area_type", DbType.Int32);
        entityType.Property(e => e.ViewAreaId).HasColumn(_mapping, "view_area_id", DbType.String, 4000);
        entityType.Property(e => e.ViewAreaName).HasColumn(_mapping, "view_area_name", DbType.String, 4000);
        entityType.Property(e => e.NoteAreaType).HasColumn(_mapping, "note_area_type", DbType.Int32);
        entityType.Property(e => e.NoteAreaId).HasColumn(_mapping, "note_area_id", DbType.String, 4000);
        entityType.Property(e => e.NoteAreaName).HasColumn(_mapping, "note_area_name", DbType.String, 4000);
        entityType.Property(e => e.DefaultAreaId).HasColumn(_mapping, "default_area_id", DbType.String, 4000);
        entityType.Property(e => e.DefaultAreaValue).HasColumn(_mapping, "default_area_value", DbType.String, 4000);
        entityType.Property(e => e.Auto).HasColumn(_mapping, "is_auto", DbType.Boolean);
        entityType.Property(e => e.ReDo).HasColumn(_mapping, "is_redo", DbType.Boolean);
        entityType.Property(e => e.Back).HasColumn(_mapping, "is_back", DbType.Boolean);
        entityType.Property(e => e.Cancel).HasColumn(_mapping, "is_cancel", DbType.Boolean);
        entityType.Property(e => e.BatchSubmit).HasColumn(_mapping, "is_batch_submit", DbType.Boolean);
        entityType.Property(e => e.UnPause).HasColumn(_mapping, "is_unpause", DbType.Boolean);
        entityType.Property(e => e.SendSms).HasColumn(_mapping, "is_send_sms", DbType.Boolean);
        entityType.Property(e => e.SendEmail).HasColumn(_mapping, "is_send_email", DbType.Boolean);
        entityType.Property(e => e.MsgAlert).HasColumn(_mapping, "is_message_remind", DbType.Boolean);
        entityType.Property(e => e.BackMsg).HasColumn(_mapping, "is_back_message", DbType.Boolean);
        entityType.Property(e => e.BackStart).HasColumn(_mapping, "is_back_start", DbType.Boolean);
        entityType.Property(e => e.AlertDay).HasColumn(_mapping, "alert_day", DbType.Int32);
        entityType.Property(e => e.AlertUnit).HasColumn(_mapping, "alert_unit", DbType.Int32);
        entityType.Property(e => e.DeadDay).HasColumn(_mapping, "dead_day", DbType.Int32);
        entityType.Property(e => e.IsUrge).HasColumn(_mapping, "is_urge", DbType.Boolean);
        entityType.Property(e => e.IsPrompt).HasColumn(_mapping, "is_prompt", DbType.Boolean);
        entityType.Property(e => e.IsMessage).HasColumn(_mapping, "is_send_message", DbType.Boolean);
        // AnsiString, used for the spec ids and for figure, color and location, is the non-Unicode
        // string type, while String is Unicode; switching one changes the DbType handed to the
        // mapping.
        entityType.Property(e => e.MessageSpecId).HasColumn(_mapping, "send_msg_spec_id", DbType.AnsiString, 64);
        entityType.Property(e => e.OpinionTitle).HasColumn(_mapping, "opinion_title", DbType.String, 128);
        entityType.Property(e => e.ForwardButton).HasColumn(_mapping, "forward_button", DbType.String, 24);
        entityType.Property(e => e.BackButton).HasColumn(_mapping, "back_button", DbType.String, 24);
        entityType.Property(e => e.RollbackSpecId).HasColumn(_mapping, "back_msg_spec_id", DbType.AnsiString, 64);
        entityType.Property(e => e.Figure).HasColumn(_mapping, "figure", DbType.AnsiString, 64);
        entityType.Property(e => e.Color).HasColumn(_mapping, "color", DbType.AnsiString, 64);
        entityType.Property(e => e.Location).HasColumn(_mapping, "location", DbType.AnsiString, 64);
        entityType.Property(e => e.FailMessage).HasColumn(_mapping, "fail_message", DbType.String, 128);
        entityType.Property(e => e.Illustration).HasColumn(_mapping, "illustration", DbType.String, 256);
        entityType.Property(e => e.RecordOperateType).HasColumn(_mapping, "record_operate_type", DbType.Int32);
        entityType.Property(e => e.IsTemplate).HasColumn(_mapping, "is_template", DbType.Boolean);
        entityType.Property(e => e.OpinionId).HasColumn(_mapping, "opinion_id", DbType.String, 64);
        entityType.Property(e => e.CarbonCopyId).HasColumn(_mapping, "carbon_copy_id", DbType.String, 4000);
        entityType.Property(e => e.CarbonCopyName).HasColumn(_mapping, "carbon_copy_name", DbType.String, 4000);
        entityType.Property(e => e.MessageTarget).HasColumn(_mapping, "message_target", DbType.Int32);
        entityType.Property(e => e.Formula).HasColumn(_mapping, "formula_id", DbType.String, 4000);
        entityType.Property(e => e.Delete).HasColumn(_mapping, "is_delete", DbType.Boolean);
        entityType.Property(e => e.ForwardOption).HasColumn(_mapping, "forward_option", DbType.Int32);
        entityType.Property(e => e.AutoCommandId).HasColumn(_mapping, "auto_command_id", DbType.Int32);


        // MessageSpec, RollbackSpec, User and AutoCommand are excluded from the model, so EF Core
        // neither stores nor loads them. Only MessageSpecId, RollbackSpecId, UserId and
        // AutoCommandId are persisted, and no relationship or foreign key is declared between
        // them.
        entityType.Ignore(e => e.MessageSpec);
        entityType.Ignore(e => e.RollbackSpec);
        entityType.Ignore(e => e.User);
        entityType.Ignore(e => e.AutoCommand);

        entityType.HasKey(e => e.Id);
        // This overrides the EF Core convention that treats an integer key as database-generated,
        // so callers must set Id before saving. Two new activities tracked with the same Id, for
        // example both left at 0, clash in the change tracker.
        entityType.Property(e => e.Id).ValueGeneratedNever();
        entityType.ToTable("tb_sys_workflow_activity");
    }
}
