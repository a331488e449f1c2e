/*
 * Maps the workflow direction entity onto tb_sys_workflow_direction. It gives the id, owner,
 * previous id and next id required integer columns, and the name, conditions and failure message
 * optional string columns. The DataTransfers collection is not mapped, so directions load from
 * this table without their transfers.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;
namespace Renvevio.DomainModels.Builders;

public class WorkFlowDirectionEntityConfig : IEntityTypeConfiguration<WorkFlowDirectionEntity>
{
    protected readonly IDbTypeMapping _mapping;
    public WorkFlowDirectionEntityConfig(IDbTypeMapping mapping)
    {
        _mapping = mapping;
    }
    public virtual void Configure(EntityTypeBuilder<WorkFlowDirectionEntity> entityType)
    {
        entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
        entityType.Property(e => e.Name).HasColumn(_mapping, "direction_Name", DbType.String, 64);
        entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
        entityType.Property(e => e.PrevId).HasColumn(_mapping, "prev_id", DbType.Int32).IsRequired();
        entityType.Property(e => e.NextId).HasColumn(_mapping, "next_id", DbType.Int32).IsRequired();
        // Condition and RawCondition are separate optional columns of up to 4000 characters each,
        // and nothing here keeps them in step.
        entityType.Property(e => e.Condition).HasColumn(_mapping, "condition", DbType.String, 4000);
        entityType.Property(e => e.RawCondition).HasColumn(_mapping, "raw_condition", DbType.String, 4000);
        entityType.Property(e => e.SendData).HasColumn(_mapping, "is_send_data", DbType.Boolean).IsRequired();
        entityType.Property(e => e.Distinct).HasColumn(_mapping, "is_distinct", DbType.Boolean).IsRequired();
        // The Message property is stored in the fail_message column.
        entityType.Property(e => e.Message).HasColumn(_mapping, "fail_message", DbType.String, 128);
        entityType.Ignore(e => e.DataTransfers);
        entityType.HasKey(e => e.Id);
        // Id must be set by the caller before the direction is inserted.
        entityType.Property(e => e.Id).ValueGeneratedNever();
        entityType.ToTable("tb_sys_workflow_direction");
    }
}
