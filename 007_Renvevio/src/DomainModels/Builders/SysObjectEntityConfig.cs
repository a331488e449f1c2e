/*
 * Tells EF Core how SysObjectEntity reads sys.sysobjects. Id, name, type and category are mapped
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
    /// Maps SysObjectEntity onto sys.sysobjects.
    /// </summary>
    internal class SysObjectEntityConfig : IEntityTypeConfiguration<SysObjectEntity>
    {
        private readonly IDbTypeMapping _mapping;

        public SysObjectEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<SysObjectEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32);
            entityType.Property(e => e.Name).HasColumn(_mapping, "name", DbType.String, 128);
            // type is a fixed two-character non-Unicode column. A one-letter type such as P is
            // padded to two characters.
            entityType.Property(e => e.Type).HasColumn(_mapping, "type", DbType.AnsiStringFixedLength, 2);
            // category is read as Int32 into the int property.
            entityType.Property(e => e.Category).HasColumn(_mapping, "category", DbType.Int32);
            // A catalog view without a key: keyless and read-only for EF Core.
            entityType.HasNoKey();
            entityType.ToView("sysobjects", "sys");
        }
    }
}
