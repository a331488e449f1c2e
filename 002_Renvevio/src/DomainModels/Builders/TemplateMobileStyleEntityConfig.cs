/*
 * Maps TemplateMobileStyleEntity onto the tb_sys_template_mobile_style table for Entity Framework
 * Core. Configure passes the stored IDbTypeMapping to HasColumn for each property with a column
 * name, DbType and, for text, a length. Configure is virtual and the mapping is protected, so a
 * subclass can adjust the mapping.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class TemplateMobileStyleEntityConfig : IEntityTypeConfiguration<TemplateMobileStyleEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public TemplateMobileStyleEntityConfig(IDbTypeMapping mapping) 
        {
            _mapping = mapping;
        }
        public virtual void Configure(EntityTypeBuilder<TemplateMobileStyleEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();


            entityType.Property(e => e.Type).HasColumn(_mapping, "type", DbType.Int32);

            entityType.Property(e => e.TableType).HasColumn(_mapping, "table_type", DbType.Int32);
            entityType.Property(e => e.RowNum).HasColumn(_mapping, "row_num", DbType.Int32);

            entityType.Property(e => e.TipName).HasColumn(_mapping, "tip_name", DbType.String, 64);
            entityType.Property(e => e.TableName).HasColumn(_mapping, "table_name", DbType.String, 64);

            // Layouts gets no column, so EF Core neither saves nor loads it with the row.
            entityType.Ignore(e => e.Layouts);
            entityType.HasKey(e => e.Id);
            // Neither the database nor EF Core generates ids, so each new entity needs its Id set
            // before it is saved.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_template_mobile_style");
        }
    }
}
