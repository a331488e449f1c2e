/*
 * Maps StrategyPermissionEntity onto tb_sys_strategy_permission for EF Core. The strategy and
 * permission ids are stored as required Int32 columns next to a front-display flag, and the
 * department and role properties stay out of the model.
 */
using System;
using System.Data;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Renvevio.DomainModels.Builders
{
	public class StrategyPermissionEntityConfig : IEntityTypeConfiguration<StrategyPermissionEntity>
	{
		protected readonly IDbTypeMapping _mapping;

		public StrategyPermissionEntityConfig(IDbTypeMapping mapping)
		{
			_mapping = mapping;
		}

		public virtual void Configure(EntityTypeBuilder<StrategyPermissionEntity> entityType)
		{
			entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
			entityType.Property(e => e.StrategyId).HasColumn(_mapping, "strategy_id", DbType.Int32).IsRequired();
			entityType.Property(e => e.PermissionId).HasColumn(_mapping, "permission_id", DbType.Int32).IsRequired();
			// FrontDisplay has no IsRequired call, so whether it accepts NULL depends on the
			// property's CLR type.
			entityType.Property(e => e.FrontDisplay).HasColumn(_mapping, "is_front_display", DbType.Boolean);

			// DeptId, DeptName, RoleId and RoleName are never read from or written to this table.
			entityType.Ignore(e => e.DeptId);
			entityType.Ignore(e => e.DeptName);
			entityType.Ignore(e => e.RoleId);
			entityType.Ignore(e => e.RoleName);

			entityType.HasKey(e => e.Id);
			// The Id is inserted exactly as set in code, since the database is not expected to
			// generate it.
			entityType.Property(e => e.Id).ValueGeneratedNever();

			entityType.ToTable("tb_sys_strategy_permission");
		}
	}
}
