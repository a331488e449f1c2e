/*
 * Maps the workflow data transfer entity onto the tb_sys_workflow_transmission table, marks all
 * six columns as required, and leaves the id to be assigned by the application.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;
namespace Renvevio.DomainModels.Builders;

public class WorkFlowDataTransferEntityConfig : IEntityTypeConfiguration<WorkFlowDataTransferEntity>
{
    protected readonly IDbTypeMapping _mapping;
    public WorkFlowDataTransferEntityConfig(IDbTypeMapping mapping)
    {
        _mapping = mapping;
    }
    public virtual void Configure(EntityTypeBuilder<WorkFlowDataTransferEntity> entityType)
    {

        // IsRequired marks every column as non-nullable in the model, so EF Core rejects a null in
        // any of them when saving.
        entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
        entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
        entityType.Property(e => e.DirectionId).HasColumn(_mapping, "direction_id", DbType.Int32).IsRequired();
        entityType.Property(e => e.SourceField).HasColumn(_mapping, "source_field", DbType.Int32).IsRequired();
        entityType.Property(e => e.TergetField).HasColumn(_mapping, "target_field", DbType.Int32).IsRequired();
        entityType.Property(e => e.Type).HasColumn(_mapping, "send_type", DbType.Int32).IsRequired();
        entityType.HasKey(e => e.Id);
        // The caller must assign Id before insert, because the database is not expected to
        // generate it.
        entityType.Property(e => e.Id).ValueGeneratedNever();
        entityType.ToTable("tb_sys_workflow_transmission");
    }
}
