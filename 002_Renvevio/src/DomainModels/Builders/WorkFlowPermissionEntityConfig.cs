/*
 * Maps the workflow permission entity to tb_sys_workflow_permission: three required Int32 columns,
 * four view-only properties left unmapped, and an Id key that the caller supplies. No
 * change-tracking strategy is set, so EF Core's default snapshot tracking applies.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class WorkFlowPermissionEntityConfig : IEntityTypeConfiguration<WorkFlowPermissionEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public WorkFlowPermissionEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<WorkFlowPermissionEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            entityType.Property(e => e.WorkFlowId).HasColumn(_mapping, "workflow_id", DbType.Int32).IsRequired();
            entityType.Property(e => e.PermissionId).HasColumn(_mapping, "permission_id", DbType.Int32).IsRequired();

            //视图字段忽略
            entityType.Ignore(e => e.DeptId);
            entityType.Ignore(e => e.DeptName);
            entityType.Ignore(e => e.RoleId);
            entityType.Ignore(e => e.RoleName);

            entityType.HasKey(e => e.Id);
            // An Int32 key would otherwise default to store-generated. ValueGeneratedNever makes
            // EF Core insert the Id as given, so each new row needs a unique Id set before saving.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_workflow_permission");
        }
    }
}
