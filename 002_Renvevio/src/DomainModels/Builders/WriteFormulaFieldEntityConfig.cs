/*
 * Maps WriteFormulaFieldEntity onto tb_sys_update_formula_field. Each row holds the field it
 * writes, its expression in text, raw and binary columns, two flags and a sequence number. Unlike
 * its sibling mappings, no property here calls IsRequired, so each column's nullability comes from
 * EF Core conventions for the property type.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class WriteFormulaFieldEntityConfig : IEntityTypeConfiguration<WriteFormulaFieldEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public WriteFormulaFieldEntityConfig( IDbTypeMapping mapping )
        {
            _mapping = mapping ;
        }

        public virtual void Configure( EntityTypeBuilder<WriteFormulaFieldEntity> entityType )
        {
            // Id stays required even without IsRequired, because EF Core treats key properties as
            // required once HasKey below marks Id as the key.
            entityType.Property( e => e.Id )
                        .HasColumn( _mapping , "id" , DbType.Int32 ) ;
            
            // Owner has no IsRequired call, so whether owner_id accepts null depends on whether
            // the property type is nullable.
            entityType.Property( e => e.Owner )
                        .HasColumn( _mapping , "owner_id" , DbType.Int32 ) ;
            
            entityType.Property( e => e.Expression )
                        .HasColumn( _mapping , "expression" , DbType.String , 4000 ) ;
            
            entityType.Property( e => e.RawExpression )
                        .HasColumn( _mapping , "raw_expression" , DbType.String , 4000 ) ;
            
            entityType.Property( e => e.FieldId )
                        .HasColumn( _mapping , "field_id" , DbType.Int32 ) ;
            
            entityType.Property( e => e.FieldName )
                        .HasColumn( _mapping , "field_name" , DbType.String , 64 ) ;
            
            entityType.Property( e => e.FieldNativeName )
                        .HasColumn( _mapping , "field_native_name" , DbType.String , 64 ) ;
            
            // Unique and Match are stored in the is_unique and is_match columns as DbType.Boolean.
            entityType.Property( e => e.Unique )
                        .HasColumn( _mapping , "is_unique" , DbType.Boolean ) ;
            
            entityType.Property( e => e.Match )
                        .HasColumn( _mapping , "is_match" , DbType.Boolean ) ;
            
            entityType.Property( e => e.Seq )
                        .HasColumn( _mapping , "seq" , DbType.Int32 ) ;
            
            entityType.Property( e => e.AstExpression )
                        .HasColumn( _mapping , "ast_expression" , DbType.Binary , 8000 );
            
            // RowState exists only on the object and is neither saved nor read back.
            entityType.Ignore( e => e.RowState ) ;

            entityType.HasKey( e => e.Id ) ;
            // EF Core never generates Id here, so callers supply it for each new field.
            entityType.Property( e => e.Id ).ValueGeneratedNever() ;

            entityType.ToTable( "tb_sys_update_formula_field" ) ;
        }
    }
}
