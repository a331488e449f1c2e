/*
 * Maps WriteFormulaEntity onto tb_sys_update_formula, the widest mapping among these builders.
 * Besides the identity and owner columns, it stores the formula's type, name, write type and
 * timing, plus an optional target. It also holds a filter in text, raw and binary forms, a binary
 * query, workflow settings and creation details. Each column is declared through HasColumn with
 * the injected IDbTypeMapping. Columns, Sources and Relations stay out of the table, and Id must
 * be assigned by the application.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class WriteFormulaEntityConfig : IEntityTypeConfiguration<WriteFormulaEntity>
    {
        /// <summary>
        /// Protected so that a subclass overriding Configure can keep mapping columns through the
        /// same instance.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        public WriteFormulaEntityConfig( IDbTypeMapping mapping )
        {
            _mapping = mapping ;
        }

        public virtual void Configure( EntityTypeBuilder<WriteFormulaEntity> entityType )
        {
            entityType.Property( e => e.Id )
                        .HasColumn( _mapping , "id" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.Owner )
                        .HasColumn( _mapping , "owner_id" , DbType.Int32 )
                        .IsRequired() ;
            
            // Many properties map to differently named columns: Type to formula_type, Name to
            // formula_name, ApplyTime to apply_timing, State to is_active, ApplyWorkFlow to
            // is_in_workflow, ActivityIdList to activity_id, and ReferenceFields to ref_field.
            entityType.Property( e => e.Type )
                        .HasColumn( _mapping , "formula_type" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.Name )
                        .HasColumn( _mapping , "formula_name" , DbType.String , 64 ) ;
            
            entityType.Property( e => e.WriteType )
                        .HasColumn( _mapping , "write_type" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.ApplyTime )
                        .HasColumn( _mapping , "apply_timing" , DbType.Int32 )
                        .IsRequired() ;
            
            // TargetId is marked IsRequired(false), so a formula row can be stored without a
            // target id. WorkFlowId below is optional in the same way.
            entityType.Property( e => e.TargetId )
                        .HasColumn( _mapping , "target_id" , DbType.Int32 )
                        .IsRequired( false ) ;
            
            entityType.Property( e => e.TargetNativeName )
                        .HasColumn( _mapping , "target_native_name" , DbType.String , 64 ) ;
            
            entityType.Property( e => e.Filter )
                        .HasColumn( _mapping , "filter" , DbType.String , 4000 ) ;
            
            entityType.Property( e => e.RawFilter )
                        .HasColumn( _mapping , "raw_filter" , DbType.String , 4000 ) ;
            
            // State and ApplyWorkFlow are both required columns of type DbType.Boolean.
            entityType.Property( e => e.State )
                        .HasColumn( _mapping , "is_active" , DbType.Boolean )
                        .IsRequired() ;
            
            // Unlike in the warning field mapping, Seq here is required.
            entityType.Property( e => e.Seq )
                        .HasColumn( _mapping , "seq" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.ApplyWorkFlow )
                        .HasColumn( _mapping , "is_in_workflow" , DbType.Boolean )
                        .IsRequired() ;
            
            entityType.Property( e => e.WorkFlowId )
                        .HasColumn( _mapping , "workflow_id" , DbType.Int32 )
                        .IsRequired( false ) ;
            
            // ActivityIdList is kept in a single 4000-sized string column, and InputParam in
            // another of the same size.
            entityType.Property( e => e.ActivityIdList )
                        .HasColumn( _mapping , "activity_id" , DbType.String , 4000 ) ;
            
            entityType.Property( e => e.InputParam )
                        .HasColumn( _mapping , "input_param" , DbType.String , 4000 ) ;
            
            entityType.Property( e => e.ReferenceFields )
                        .HasColumn( _mapping , "ref_field" , DbType.String , 1000 ) ;
            
            // CreateUser and CreateDate are both required, and CreateDate is stored as
            // DbType.DateTime.
            entityType.Property( e => e.CreateUser )
                        .HasColumn( _mapping , "create_user" , DbType.Int32 )
                        .IsRequired() ;
            
            entityType.Property( e => e.CreateDate )
                        .HasColumn( _mapping , "create_date" , DbType.DateTime )
                        .IsRequired() ;
            
            // The filter has text, raw and binary columns, while the query is stored only as
            // binary, in ast_query. Both binary columns have a size of 8000.
            entityType.Property( e => e.AstFilter )
                        .HasColumn( _mapping , "ast_filter" , DbType.Binary , 8000 );
            
            entityType.Property( e => e.AstQuery )
                        .HasColumn( _mapping , "ast_query" , DbType.Binary , 8000 );
            
            // Columns, Sources and Relations are excluded from the model, so they are not stored
            // in this table and are not filled when rows are loaded.
            entityType.Ignore( e => e.Columns ) ;
            entityType.Ignore( e => e.Sources ) ;
            entityType.Ignore( e => e.Relations ) ;
            

            entityType.HasKey( e => e.Id ) ;
            // Id is the key and is never generated by EF Core, so it must be set before insert.
            entityType.Property( e => e.Id ).ValueGeneratedNever() ;

            entityType.ToTable( "tb_sys_update_formula" ) ;
        }
    }
}
