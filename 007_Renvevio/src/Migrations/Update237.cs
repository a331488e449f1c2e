/*
 * Adds a template-field column and a new unified category table, then fills that table from the
 * template, strategy and workflow category tables in one SQL batch. The batch builds every row in
 * a temporary table first, giving new ids to all but type-1 template categories. It then remaps
 * parent links, builds paths and repoints each owning template, workflow or strategy to its
 * category's new id. Only after those steps does it copy the rows into tb_sys_category.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace Renvevio.Migrations
{
    [DbContext(typeof(Renvevio.SqlServer.SqlServerDbContext))]
    [Migration("20200218083706_Update237")]
    public partial class Update237 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing template-field rows simply get null.
            migrationBuilder.AddColumn<int>("cond_id", "tb_sys_template_field", "int", schema: "dbo", nullable: true);
            // The id column is filled with explicit values by the SQL below. The nvarchar name and
            // path columns are nullable, while the other columns are not.
            migrationBuilder.CreateTable("tb_sys_category", (ColumnsBuilder table) => new { id = table.Column<int>("int"), parent_id = table.Column<int>("int"), category_type = table.Column<int>("int"), seq = table.Column<int>("int"), category_name = table.Column<string>("nvarchar(64)", null, 64, false, null, true), is_active = table.Column<bool>("bit"), full_path = table.Column<string>("nvarchar(2000)", null, 2000, false, null, true), create_user = table.Column<int>("int"), create_date = table.Column<DateTime>("datetime") }, null, table =>
            {
                // The key is id alone, so ids must be unique across every source category type,
                // not just within one type.
                table.PrimaryKey("PK_tb_sys_category", x => x.id);
            });
            // Example of id allocation: with sequence 8000 at 100 and counts of 2 template, 3
            // strategy and 1 workflow category, the rows get ids 101–102, 103–105 and 106, and the
            // sequence is advanced to 106. Parents are remapped by matching old id and type, so
            // roots keep -1. The recursive CTE then walks down from each -1 root within the same
            // type, giving a path such as "101/102". A row that no such walk reaches keeps a null
            // full_path. Type-1 template categories are added after the remapping and path steps.
            // They keep their original ids and full_path, and no owner rows are updated for them.
            migrationBuilder.Sql(@"
--分类临时表
create table __temp_udt_237(
	id int,
	org_id int,
	parent_id int,
	category_type int,
	seq int,
	category_name varchar(64) collate Chinese_PRC_CI_AS,
	is_active bit,
	full_path nvarchar(1000),
	create_user int,
	create_date datetime
)

declare 
@id int,
@tcount int, --模板分类数量
@scount int, --决策分类数量
@wcount int  --流程分类数量

delete from tb_sys_category
--获取分类id
select @id = seq from tb_sys_sequence where id = 8000
if(@id is null)
begin
	insert into tb_sys_sequence (id,seq,update_time,update_version)values (8000,100,GETDATE(),-2147483648)
	select @id = 100
end

select @tcount = count(*) from tb_sys_template_category where category_type !=1
select @scount = count(*) from tb_sys_strategy_category
select @wcount = count(*) from tb_sys_workflow_category
update tb_sys_sequence set seq = seq +@tcount+@scount+@wcount where id = 8000

--获取模板分类
insert into __temp_udt_237(id,org_id,parent_id,category_type,seq,category_name,is_active,create_user,create_date)
select Row_Number() over ( order by id ) +@id ,id,parent_id,category_type ,seq,category_name,is_active,create_user,create_date
from tb_sys_template_category
where category_type !=1
select @id = @id + @tcount

--获取决策分类
insert into __temp_udt_237(id,org_id,parent_id,category_type,seq,category_name,is_active,create_user,create_date)
select Row_Number() over ( order by id ) +@id ,id,parent_id,3 ,seq,native_name,1,create_user,create_date
from tb_sys_strategy_category
select @id = @id + @scount

--获取流程分类
insert into __temp_udt_237(id,org_id,parent_id,category_type,seq,category_name,is_active,create_user,create_date)
select Row_Number() over ( order by id ) +@id,id ,parent_id,2 ,seq,category_name,is_active,create_user,create_date
from tb_sys_workflow_category

--更新父节点
update __temp_udt_237 set parent_id =t.id from
(select * from __temp_udt_237) as t
where __temp_udt_237.parent_id = t.org_id and __temp_udt_237.category_type = t.category_type

--更新full_path
;with cte as
(
	select id,parent_id,category_type,cast(id as nvarchar(max)) as ReportPath
	from __temp_udt_237
	where parent_id=-1
	union all
	select c.id,c.parent_id,c.category_type,p.ReportPath +'/'+cast(c.id as nvarchar(max)) as ReportPath
	from cte P
	inner join __temp_udt_237 c
		on p.id=c.parent_id and p.category_type = c.category_type
)
update __temp_udt_237 set full_path =t.ReportPath from (
select id,parent_id,category_type,ReportPath
from cte ) as t
where t.id = __temp_udt_237.id and t.category_type = __temp_udt_237.category_type

--更新相应所属分类
update tb_sys_template set owner_id =t.id from
(select * from __temp_udt_237) as t
where t.org_id = tb_sys_template.owner_id and t.category_type = 0
update tb_sys_workflow set owner_id =t.id from
(select * from __temp_udt_237) as t
where t.org_id = tb_sys_workflow.owner_id and t.category_type = 2
update tb_sys_strategy set owner_id =t.id from
(select * from __temp_udt_237) as t
where t.org_id = tb_sys_strategy.owner_id and t.category_type = 3

--获取模板分类
insert into __temp_udt_237(id,org_id,parent_id,category_type,seq,category_name,is_active,full_path,create_user,create_date)
select id ,id,parent_id,category_type ,seq,category_name,is_active,full_path,create_user,create_date
from tb_sys_template_category
where category_type =1

--插入分类
insert into tb_sys_category(id,parent_id,category_type,seq,category_name,is_active,full_path,create_user,create_date)
select id,parent_id,category_type,seq,category_name,is_active,full_path,create_user,create_date from __temp_udt_237

drop table __temp_udt_237");
        }
    }
}
