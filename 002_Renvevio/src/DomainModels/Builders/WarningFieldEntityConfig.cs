/*
 * Maps WarningFieldEntity onto the tb_sys_warning_field table for Entity Framework Core. Each
 * property gets a column name, a DbType and, for text and binary columns, a size, all passed
 * through HasColumn together with the injected IDbTypeMapping. The key is an Id that the
 * application assigns itself.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class WarningFieldEntityConfig : IEntityTypeConfiguration<WarningFieldEntity>
    {
        /// <summary>
        /// Protected so that subclasses overriding Configure can use it. Every HasColumn call in
        /// this class goes through this one instance.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        public WarningFieldEntityConfig( IDbTypeMapping mapping )
        {
            _mapping = mapping ;
        }

        /// <summary>
        /// Virtual so a subclass can replace or extend the mapping. EF Core calls it with the
        /// builder for WarningFieldEntity when a context applies this configuration.
        /// </summary>
        public virtual void Configure( EntityTypeBuilder<WarningFieldEntity> entityType )
        {
            entityType.Property( e => e.Id )
                        .HasColumn( _mapping , "id" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.Owner )
                        .HasColumn( _mapping , "owner_id" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.FieldId )
                        .HasColumn( _mapping , "field_id" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.FieldName )
                        .HasColumn( _mapping , "field_name" , DbType.String , 64 ) ;
            
            entityType.Property( e => e.FieldType )
                        .HasColumn( _mapping , "field_type" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.Expression )
                        .HasColumn( _mapping , "expression" , DbType.String , 4000 ) ;
            
            entityType.Property( e => e.RawExpression )
                        .HasColumn( _mapping , "raw_expression" , DbType.String , 4000 ) ;
            
            // Seq is the only Int32 column here marked IsRequired(false). Id, Owner, FieldId,
            // FieldType and SortOrder are all required.
            entityType.Property( e => e.Seq )
                        .HasColumn( _mapping , "seq" , DbType.Int32 )
                        .IsRequired( false ) ;
            
            entityType.Property( e => e.SortOrder )
                        .HasColumn( _mapping , "sort_order" , DbType.Int32 )
                        .IsRequired() ;
            
            // The expression is kept three ways in separate columns: expression and raw_expression
            // as 4000-sized text, and ast_expression as binary sized 8000.
            entityType.Property( e => e.AstExpression )
                        .HasColumn( _mapping , "ast_expression" , DbType.Binary , 8000 ) ;
            

            entityType.HasKey( e => e.Id ) ;
            // With ValueGeneratedNever, EF Core will not produce Id on insert, so a new entity
            // must carry its Id before it is saved.
            entityType.Property( e => e.Id ).ValueGeneratedNever() ;

            entityType.ToTable( "tb_sys_warning_field" ) ;
        }
    }
}
