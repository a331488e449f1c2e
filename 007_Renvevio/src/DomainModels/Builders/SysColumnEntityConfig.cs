/*
 * Tells EF Core how SysColumnEntity reads sys.syscolumns. Each property gets its column and a
 * DbType matching its C# type: Int32 for int, Int16 for short, Byte for byte. The entity is then
 * made keyless and bound to the view.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps SysColumnEntity onto sys.syscolumns.
    /// </summary>
    internal class SysColumnEntityConfig : IEntityTypeConfiguration<SysColumnEntity>
    {
        private readonly IDbTypeMapping _mapping;

        public SysColumnEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<SysColumnEntity> entityType)
        {
            // id is the owning object's id, the same value SysObjectEntity.Id maps from
            // sysobjects.
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32);
            entityType.Property(e => e.Name).HasColumn(_mapping, "name", DbType.String, 128);
            entityType.Property(e => e.ColumnId).HasColumn(_mapping, "colid", DbType.Int16);
            // xtype is stored as a byte, the same column and type that SysTypeEntity.TypeId maps,
            // so the two can be matched on it.
            entityType.Property(e => e.TypeId).HasColumn(_mapping, "xtype", DbType.Byte);
            entityType.Property(e => e.Length).HasColumn(_mapping, "length", DbType.Int16);
            // A catalog view without a key: keyless and read-only for EF Core.
            entityType.HasNoKey();
            // Bound with ToView, so the mapping only reads.
            entityType.ToView("syscolumns", "sys");
        }
    }
}
