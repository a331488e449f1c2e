/*
 * Tells Entity Framework Core how department rows are stored. Configure maps each property to a
 * named column with a DbType and, for text, a length, passing _mapping to every HasColumn call. It
 * then declares the index, the primary key and the table. The class holds nothing but the mapping
 * it was constructed with.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps DepartmentEntity onto tb_sys_dept. full_path is indexed because subtrees are found by its prefix.
    /// </summary>
    public class DepartmentEntityConfig : IEntityTypeConfiguration<DepartmentEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public DepartmentEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<DepartmentEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            // IsRequired(false) makes parent_id nullable, so a department with no parent stores
            // NULL here.
            entityType.Property(e => e.ParentId).HasColumn(_mapping, "parent_id", DbType.Int32).IsRequired(false);
            entityType.Property(e => e.Name).HasColumn(_mapping, "dept_name", DbType.String, 64);
            entityType.Property(e => e.FullName).HasColumn(_mapping, "dept_full_name", DbType.String, 2000);
            entityType.Property(e => e.Code).HasColumn(_mapping, "dept_number", DbType.String, 64);
            // full_path is AnsiString, a non-Unicode type, whereas the name and code columns are
            // Unicode String.
            entityType.Property(e => e.DeptPath).HasColumn(_mapping, "full_path", DbType.AnsiString, 500);
            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32).IsRequired(false);
            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", DbType.Boolean).IsRequired();
            entityType.Property(e => e.Unit).HasColumn(_mapping, "is_unit", DbType.Boolean).IsRequired(false);
            entityType.Property(e => e.IsDeleted).HasColumn(_mapping, "is_deleted", DbType.Boolean).IsRequired();
            entityType.Property(e => e.LdapId).HasColumn(_mapping, "ldap_id", DbType.String, 128);
            entityType.Property(e => e.WorkWeChatId).HasColumn(_mapping, "workwechat_id", DbType.String, 128);
            entityType.Property(e => e.DingTalkId).HasColumn(_mapping, "dingtalk_id", DbType.String, 128);
            entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", DbType.Int32).IsRequired();
            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", DbType.DateTime).IsRequired(false);
            entityType.HasIndex(e => e.DeptPath);
            entityType.HasKey(e => e.Id);
            // Property(e => e.Id) returns the same builder configured above, so this only adds
            // ValueGeneratedNever. EF Core then never generates Id, and the caller must assign it
            // before inserting.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_dept");
        }
    }
}
