/*
 * Maps WriteFormulaSourceEntity onto tb_sys_update_formula_source. It defines an Id key, required
 * owner_id and table_id columns, and two 64-sized name columns, all declared through HasColumn
 * with the injected IDbTypeMapping.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class WriteFormulaSourceEntityConfig : IEntityTypeConfiguration<WriteFormulaSourceEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public WriteFormulaSourceEntityConfig( IDbTypeMapping mapping )
        {
            _mapping = mapping ;
        }

        public virtual void Configure( EntityTypeBuilder<WriteFormulaSourceEntity> entityType )
        {
            entityType.Property( e => e.Id )
                        .HasColumn( _mapping , "id" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.Owner )
                        .HasColumn( _mapping , "owner_id" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.TableId )
                        .HasColumn( _mapping , "table_id" , DbType.Int32 )
                        .IsRequired() ;
            
            // TableName and NativeName have no IsRequired call, so EF Core's convention for their
            // property type decides whether null is allowed.
            entityType.Property( e => e.TableName )
                        .HasColumn( _mapping , "table_name" , DbType.String , 64 ) ;
            
            entityType.Property( e => e.NativeName )
                        .HasColumn( _mapping , "native_name" , DbType.String , 64 ) ;
            

            entityType.HasKey( e => e.Id ) ;
            // Id is the key and is never generated by EF Core, so each new source row needs its Id
            // set first.
            entityType.Property( e => e.Id ).ValueGeneratedNever() ;

            entityType.ToTable( "tb_sys_update_formula_source" ) ;
        }
    }
}
