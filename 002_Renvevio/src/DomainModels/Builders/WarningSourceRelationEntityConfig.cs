/*
 * Maps WarningSourceRelationEntity onto tb_sys_warning_relation. Each row pairs a left table and a
 * right table through an operator, with a condition held in text, raw text and binary columns.
 * Every property goes through HasColumn with the injected IDbTypeMapping. ConditionObject is left
 * out of the table, and Id is a key that the application assigns.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class WarningSourceRelationEntityConfig : IEntityTypeConfiguration<WarningSourceRelationEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public WarningSourceRelationEntityConfig( IDbTypeMapping mapping )
        {
            _mapping = mapping ;
        }

        public virtual void Configure( EntityTypeBuilder<WarningSourceRelationEntity> entityType )
        {
            entityType.Property( e => e.Id )
                        .HasColumn( _mapping , "id" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.Owner )
                        .HasColumn( _mapping , "owner_id" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.LeftTableId )
                        .HasColumn( _mapping , "left_table_id" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.LeftTableName )
                        .HasColumn( _mapping , "left_table_name" , DbType.String , 64 ) ;
            
            // The property and column names differ here: LeftNativeName maps to
            // left_table_native_name, and RightNativeName to right_table_native_name. Raw SQL must
            // use the column names.
            entityType.Property( e => e.LeftNativeName )
                        .HasColumn( _mapping , "left_table_native_name" , DbType.String , 64 ) ;
            
            // Operator uses DbType.AnsiString, the non-Unicode string type, with a size of 2. The
            // other text columns here use DbType.String.
            entityType.Property( e => e.Operator )
                        .HasColumn( _mapping , "operator" , DbType.AnsiString , 2 ) ;
            
            entityType.Property( e => e.RightTableId )
                        .HasColumn( _mapping , "right_table_id" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.RightTableName )
                        .HasColumn( _mapping , "right_table_name" , DbType.String , 64 ) ;
            
            entityType.Property( e => e.RightNativeName )
                        .HasColumn( _mapping , "right_table_native_name" , DbType.String , 64 ) ;
            
            entityType.Property( e => e.Condition )
                        .HasColumn( _mapping , "condition" , DbType.String , 4000 ) ;
            
            entityType.Property( e => e.RawCondition )
                        .HasColumn( _mapping , "raw_condition" , DbType.String , 4000 ) ;
            
            // condition, raw_condition and ast_condition are independent columns, and nothing in
            // this mapping keeps them in step with one another.
            entityType.Property( e => e.AstCondition )
                        .HasColumn( _mapping , "ast_condition" , DbType.Binary , 8000 ) ;
            
            // Ignoring ConditionObject keeps it out of the EF model, so it is neither written to
            // nor filled from this table.
            entityType.Ignore( e => e.ConditionObject ) ;

            entityType.HasKey( e => e.Id ) ;
            // Ids are not generated by EF Core, so a new relation needs its Id set before it is
            // saved.
            entityType.Property( e => e.Id ).ValueGeneratedNever() ;

            entityType.ToTable( "tb_sys_warning_relation" ) ;
        }
    }
}
