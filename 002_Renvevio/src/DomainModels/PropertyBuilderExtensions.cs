/*
 * Lets EF Core column setup go through an IDbTypeMapping inside a fluent chain: each HasColumn
 * passes the builder, column name, DbType, size and scale to map.Mapping, then returns the same
 * builder.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels
{
    public static class PropertyBuilderExtensions
    {
        /// <summary>
        /// Size and scale default to 0; how 0 is handled is decided by map.Mapping.
        /// </summary>
        public static PropertyBuilder HasColumn(this PropertyBuilder propertyBuilder, IDbTypeMapping map, string name, System.Data.DbType dbType, int size = 0, int scale = 0)
        {
            map.Mapping(propertyBuilder, name, dbType, size, scale);
            return propertyBuilder;
        }

        /// <summary>
        /// The generic form returns PropertyBuilder&lt;TProperty&gt;, so typed fluent calls can
        /// follow.
        /// </summary>
        public static PropertyBuilder<TProperty> HasColumn<TProperty>(this PropertyBuilder<TProperty> propertyBuilder, IDbTypeMapping map,
            string name, System.Data.DbType dbType, int size = 0, int scale = 0)
        {
            map.Mapping(propertyBuilder, name, dbType, size, scale);
            return propertyBuilder;
        }
    }
}
