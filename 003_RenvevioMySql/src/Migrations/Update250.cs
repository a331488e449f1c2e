/*
 * Defines an EF Core migration for the MySQL context whose Up step runs raw SQL in a fixed order.
 * It zeroes every template's version, copies field ids from combine-view fields onto their
 * matching output rows, and adds reserved fields to template tables that have none. It then calls
 * DataOperations.ClearQuartzRecords. The reserved-field batch takes its new field ids from
 * sequence row 3004 in tb_sys_sequence.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.MySql;

namespace Renvevio.MySql.Migrations
{
    [DbContext(typeof(MySqlDbContext))]
    [Migration("20200721090821_Update250")]
    public partial class Update250 : Migration
    {
        /// <summary>
        /// Both inline Sql calls, and the batch in AddReservedFields, pass suppressTransaction
        /// false, so EF Core runs them inside the migration's transaction instead of outside it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // There is no WHERE clause, so the version column is set to 0 on every row of
            // tb_sys_template.
            migrationBuilder.Sql(@"UPDATE tb_sys_template SET version = 0;", 
                suppressTransaction: false);
            
            // 更新简报视图表单输出字段 ID
            migrationBuilder.Sql(@"UPDATE tb_sys_combine_view_output o JOIN tb_sys_combine_view_field s
ON o.owner_id = s.owner_id AND o.field_name = s.field_name
SET o.field_id = s.id 
WHERE o.field_id <> s.id;");
            // Runs after the view-output update, as one SQL batch that handles all three table
            // kinds.
            AddReservedFields(migrationBuilder);
            // Runs last, after all the template and view changes above.
            DataOperations.ClearQuartzRecords(migrationBuilder);
        }

        private void AddReservedFields(MigrationBuilder builder) 
        {
            // tmp and tmpField are ordinary tables, created at the start and dropped at the end of
            // this batch. tmpField is emptied and refilled for each table kind. It is then
            // cross-joined with the matching tmp rows, so each selected table gets one copy of
            // every template row. Each id is @cid plus a counter that restarts at 1 for each kind.
            // The multipliers 11, 2 and 4 must equal the number of rows in the master, detail and
            // cross lists. They appear in the @num total and in the @cid moves. If a list changes
            // length and these do not, ids will overlap or run past the reserved block.
            builder.Sql(@"
create table tmp(
    id int,
    table_type int
);

create table tmpField (
	column_name varchar(64) ,
    native_name varchar(64) ,
    base_type int,
    field_length int,
    is_primary bit,
	is_visible bit,
    seq int,
    sort_order int,
    is_phone_enable bit,
	is_unique bit,
    is_phone_preview bit,
	normalized_id int,
    normalized_name varchar(64) ,
    db_type int,
    db_access int,
    db_option int
);

-- table infomation
insert into tmp
SELECT id, table_type from tb_sys_template_table where table_type < 3 and id not in (select distinct owner_id from tb_sys_template_field where normalized_id > 0);

-- compute sequence id
SELECT COUNT(*) into @masterTable from tmp where table_type = 0;
SELECT COUNT(*) into @detailTable from tmp where table_type = 1;
SELECT COUNT(*) into @crossTable from tmp where table_type = 2;
SELECT  (@masterTable * 11 + @detailTable * 2 + @crossTable * 4) into @num ;

-- update sequence id
update tb_sys_sequence set seq = seq + @num where id = 3004;
select seq into @cid from tb_sys_sequence where id = 3004;
select @cid - @num into @cid;

-- set master reserved column table template
insert into tmpField(column_name,native_name,base_type,field_length,is_primary,is_visible,seq,sort_order,is_phone_enable,is_unique,is_phone_preview,normalized_id,normalized_name,db_type,db_access,db_option)
values
('RID',            'RID',				2,NULL,0,0,0,0,0,0,0, 1,'RID',            11,1,0),
('FILLUSERID',     '填报人',			    2,NULL,0,0,0,0,0,0,0, 5,'FILLUSERID',     11,1,0),
('FILLORGID',      '填报人部门',			2,NULL,0,0,0,0,0,0,0, 6,'FILLORGID',      11,1,0),
('FILLDATE',       '填报日期',			4,NULL,0,0,0,0,0,0,0, 7,'FILLDATE',       6, 1,0),
('ISINWF',         'ISINWF',			7,NULL,0,0,0,0,0,0,0,11,'ISINWF',         3, 3,0),
('LOCKSTATE',      'LOCKSTATE',		    7,NULL,0,0,0,0,0,0,0,12,'LOCKSTATE',      3, 3,0),
('LASTMODUSER',    '最后修改人',			2,NULL,0,0,0,0,0,0,0, 8,'LASTMODUSER',    11,3,0),
('LASTMODDATE',    '最后修改时间',		4,NULL,0,0,0,0,0,0,0,10,'LASTMODDATE',    6, 3,0),
('REPORTSTATUS',   '状态',				2,NULL,0,0,0,0,0,0,0,13,'REPORTSTATUS',   11,3,0),
('WORKFLOWSTATUS', 'WORKFLOWSTATUS',	1,256, 0,0,0,0,0,0,0,15,'WORKFLOWSTATUS', 16,3,0),
('TAG',            'TAG',				2,NULL,0,0,0,0,0,0,0,14,'TAG',            11,3,0);

-- query master reserved column table 
set @row_number := 0;
insert into tb_sys_template_field(id, owner_id, column_name, native_name, base_type, field_length, is_primary, is_visible, seq, sort_order, is_phone_enable, is_unique, is_phone_preview, normalized_id, normalized_name, db_type, db_access, db_option)
select  (@row_number := @row_number + 1) + @cid,tmp.id,column_name,native_name,base_type,field_length,is_primary,is_visible,seq,sort_order,is_phone_enable,is_unique,is_phone_preview,normalized_id,normalized_name,db_type,db_access,db_option
from tmp , tmpField ,(SELECT @rownum:=0) as r
where tmp.table_type = 0 
order by tmp.id;

-- move sequence id
select @cid + @masterTable * 11 into @cid;

-- set detail reserved column table template
delete from tmpField;
insert into tmpField(column_name,native_name,base_type,field_length,is_primary,is_visible,seq,sort_order,is_phone_enable,is_unique,is_phone_preview,normalized_id,normalized_name,db_type,db_access,db_option)
values
('RID',   'RID',   2, NULL, 0, 0, 0, 0, 0, 0, 0, 1, 'RID',   11, 1, 0),
('OBYID', 'index', 2, NULL, 0, 0, 0, 0, 0, 0, 0, 2, 'OBYID', 11, 1, 0);

-- query detail reserved column table 
set @row_number := 0;
insert into tb_sys_template_field(id, owner_id, column_name, native_name, base_type, field_length, is_primary, is_visible, seq, sort_order, is_phone_enable, is_unique, is_phone_preview, normalized_id, normalized_name, db_type, db_access, db_option)
select (@row_number := @row_number + 1) + @cid,tmp.id,column_name,native_name,base_type,field_length,is_primary,is_visible,seq,sort_order,is_phone_enable,is_unique,is_phone_preview,normalized_id,normalized_name,db_type,db_access,db_option
from tmp , tmpField ,(SELECT @rownum:=0) as r
where tmp.table_type = 1 
order by tmp.id;

-- move sequence id
select  @cid + @detailTable * 2 into @cid;

-- set cross reserved column table template
delete from tmpField;
insert into tmpField(column_name,native_name,base_type,field_length,is_primary,is_visible,seq,sort_order,is_phone_enable,is_unique,is_phone_preview,normalized_id,normalized_name,db_type,db_access,db_option)
values
('RID',    'RID',    2, NULL, 0, 0, 0, 0, 0, 0, 0, 1, 'RID',    11, 1, 0),
('OBYID',  'index',  2, NULL, 0, 0, 0, 0, 0, 0, 0, 2, 'OBYID',  11, 1, 0),
('RINDEX', 'RIndex', 2, NULL, 0, 0, 0, 0, 0, 0, 0, 3, 'RINDEX', 11, 1, 0),
('CINDEX', 'CIndex', 2, NULL, 0, 0, 0, 0, 0, 0, 0, 4, 'CINDEX', 11, 1, 0);

-- query cross reserved column table 
set @row_number := 0;
insert into tb_sys_template_field(id, owner_id, column_name, native_name, base_type, field_length, is_primary, is_visible, seq, sort_order, is_phone_enable, is_unique, is_phone_preview, normalized_id, normalized_name, db_type, db_access, db_option)
select (@row_number := @row_number + 1) + @cid,tmp.id,column_name,native_name,base_type,field_length,is_primary,is_visible,seq,sort_order,is_phone_enable,is_unique,is_phone_preview,normalized_id,normalized_name,db_type,db_access,db_option
from tmp , tmpField ,(SELECT @rownum:=0) as r
where tmp.table_type = 2 
order by tmp.id;

-- clean temp table
drop table tmp,tmpField;", 
                suppressTransaction: false);
        }
    }
}
