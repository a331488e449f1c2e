/*
 * Tells EF Core how SysTypeEntity reads sys.systypes. Name, type code and length are mapped
 * through HasColumn with the injected type mapping, then the entity is made keyless and bound to
 * the view.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps SysTypeEntity onto sys.systypes.
    /// </summary>
    internal class SysTypeEntityConfig : IEntityTypeConfiguration<SysTypeEntity>
    {
        private readonly IDbTypeMapping _mapping;

        public SysTypeEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<SysTypeEntity> entityType)
        {
            entityType.Property(e => e.Name).HasColumn(_mapping, "name", DbType.String, 128);
            // Type code as a byte, the same xtype that SysColumnEntity.TypeId holds.
            entityType.Property(e => e.TypeId).HasColumn(_mapping, "xtype", DbType.Byte);
            // length is read as Int16 into the short property.
            entityType.Property(e => e.Length).HasColumn(_mapping, "length", DbType.Int16);
            // A catalog view without a key: keyless and read-only for EF Core.
            entityType.HasNoKey();
            entityType.ToView("systypes", "sys");
        }
    }
}
