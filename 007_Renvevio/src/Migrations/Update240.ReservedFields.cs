/*
 * Supplies a private step of the Update240 migration: one T-SQL batch, passed to
 * MigrationBuilder.Sql without suppressing the migration's transaction, that gives older template
 * tables their reserved system fields. The batch puts the qualifying tables in #tmp and reserves
 * one block of field ids for all of them at once. It then fills #tmpField with one table type's
 * field set at a time and cross-joins it with that type's tables. After each insert it moves the
 * id cursor past the block just used.
 */
using Microsoft.EntityFrameworkCore.Migrations;

// ReSharper disable once CheckNamespace
namespace Renvevio.Migrations
{
    // ReSharper disable once InconsistentNaming
    public partial class Update240 : Migration
    {
        /// <summary>
        /// Adds the reserved system columns to each master (type 0), detail (type 1) and cross-tab
        /// (type 2) template table that has no field with normalized_id &gt; 0 yet. Field ids come
        /// from sequence 3004, raised once by the number of rows inserted (11, 2 and 4 per table).
        /// </summary>
        private void AddReservedFields(MigrationBuilder builder)
        {
            // Worked example: with 2 master tables, 1 detail table and no cross-tab tables, @num =
            // 2*11 + 1*2 = 24. If seq was 100, it becomes 124 and @cid = 100, so the master rows
            // get ids 101–122, ordered by table id then normalized_id, and the detail rows get
            // 123–124. The multipliers 11, 2 and 4 must equal the row counts of the VALUES lists,
            // or one block's ids run into the next block or past the sequence. A table that
            // already has any field with normalized_id > 0 is skipped, so a second run adds
            // nothing and leaves seq unchanged.
            builder.Sql(@"
CREATE TABLE #tmp(
    id int,
    table_type int
);

CREATE TABLE #tmpField(
    column_name varchar(64),
    native_name nvarchar(64),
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
    normalized_name varchar(64),
    db_type int,
    db_access int,
    db_option int
);

-- table infomation
INSERT INTO #tmp
SELECT id, table_type FROM tb_sys_template_table WHERE table_type < 3 AND id NOT IN (SELECT DISTINCT owner_id FROM tb_sys_template_field WHERE normalized_id > 0);

-- compute sequence id
DECLARE @masterTable INT, @detailTable INT, @crossTable INT, @num INT, @cid INT;
SELECT @masterTable = COUNT(*) FROM #tmp WHERE table_type = 0;
SELECT @detailTable = COUNT(*) FROM #tmp WHERE table_type = 1;
SELECT @crossTable = COUNT(*) FROM #tmp WHERE table_type = 2;
SET @num = @masterTable * 11 + @detailTable * 2 + @crossTable * 4;

-- update sequence id
UPDATE tb_sys_sequence SET seq = seq + @num WHERE id = 3004;
SELECT @cid = seq - @num FROM tb_sys_sequence WHERE id = 3004;

-- set master reserved column table template
INSERT INTO #tmpField(column_name,native_name,base_type,field_length,is_primary,is_visible,seq,sort_order,is_phone_enable,is_unique,is_phone_preview,normalized_id,normalized_name,db_type,db_access,db_option)
VALUES
('RID',            N'RID',            2,NULL,0,0,0,0,0,0,0, 1,'RID',            11,1,0),
('FILLUSERID',     N'填报人',         2,NULL,0,0,0,0,0,0,0, 5,'FILLUSERID',     11,1,0),
('FILLORGID',      N'填报人部门',     2,NULL,0,0,0,0,0,0,0, 6,'FILLORGID',      11,1,0),
('FILLDATE',       N'填报日期',       4,NULL,0,0,0,0,0,0,0, 7,'FILLDATE',       6, 1,0),
('ISINWF',         N'ISINWF',         7,NULL,0,0,0,0,0,0,0,11,'ISINWF',         3, 3,0),
('LOCKSTATE',      N'LOCKSTATE',      7,NULL,0,0,0,0,0,0,0,12,'LOCKSTATE',      3, 3,0),
('LASTMODUSER',    N'最后修改人',     2,NULL,0,0,0,0,0,0,0, 8,'LASTMODUSER',    11,3,0),
('LASTMODDATE',    N'最后修改时间',   4,NULL,0,0,0,0,0,0,0,10,'LASTMODDATE',    6, 3,0),
('REPORTSTATUS',   N'状态',           2,NULL,0,0,0,0,0,0,0,13,'REPORTSTATUS',   11,3,0),
('WORKFLOWSTATUS', N'WORKFLOWSTATUS', 1,256, 0,0,0,0,0,0,0,15,'WORKFLOWSTATUS', 16,3,0),
('TAG',            N'TAG',            2,NULL,0,0,0,0,0,0,0,14,'TAG',            11,3,0);

INSERT INTO tb_sys_template_field(id, owner_id, column_name, native_name, base_type, field_length, is_primary, is_visible, seq, sort_order, is_phone_enable, is_unique, is_phone_preview, normalized_id, normalized_name, db_type, db_access, db_option)
SELECT ROW_NUMBER() OVER (ORDER BY t.id, f.normalized_id) + @cid, t.id, f.column_name, f.native_name, f.base_type, f.field_length, f.is_primary, f.is_visible, f.seq, f.sort_order, f.is_phone_enable, f.is_unique, f.is_phone_preview, f.normalized_id, f.normalized_name, f.db_type, f.db_access, f.db_option
FROM #tmp t CROSS JOIN #tmpField f
WHERE t.table_type = 0;

-- move sequence id
SET @cid = @cid + @masterTable * 11;

-- set detail reserved column table template
DELETE FROM #tmpField;
INSERT INTO #tmpField(column_name,native_name,base_type,field_length,is_primary,is_visible,seq,sort_order,is_phone_enable,is_unique,is_phone_preview,normalized_id,normalized_name,db_type,db_access,db_option)
VALUES
('RID',   N'RID',   2, NULL, 0, 0, 0, 0, 0, 0, 0, 1, 'RID',   11, 1, 0),
('OBYID', N'index', 2, NULL, 0, 0, 0, 0, 0, 0, 0, 2, 'OBYID', 11, 1, 0);

INSERT INTO tb_sys_template_field(id, owner_id, column_name, native_name, base_type, field_length, is_primary, is_visible, seq, sort_order, is_phone_enable, is_unique, is_phone_preview, normalized_id, normalized_name, db_type, db_access, db_option)
SELECT ROW_NUMBER() OVER (ORDER BY t.id, f.normalized_id) + @cid, t.id, f.column_name, f.native_name, f.base_type, f.field_length, f.is_primary, f.is_visible, f.seq, f.sort_order, f.is_phone_enable, f.is_unique, f.is_phone_preview, f.normalized_id, f.normalized_name, f.db_type, f.db_access, f.db_option
FROM #tmp t CROSS JOIN #tmpField f
WHERE t.table_type = 1;

-- move sequence id
SET @cid = @cid + @detailTable * 2;

-- set cross reserved column table template
DELETE FROM #tmpField;
INSERT INTO #tmpField(column_name,native_name,base_type,field_length,is_primary,is_visible,seq,sort_order,is_phone_enable,is_unique,is_phone_preview,normalized_id,normalized_name,db_type,db_access,db_option)
VALUES
('RID',    N'RID',    2, NULL, 0, 0, 0, 0, 0, 0, 0, 1, 'RID',    11, 1, 0),
('OBYID',  N'index',  2, NULL, 0, 0, 0, 0, 0, 0, 0, 2, 'OBYID',  11, 1, 0),
('RINDEX', N'RIndex', 2, NULL, 0, 0, 0, 0, 0, 0, 0, 3, 'RINDEX', 11, 1, 0),
('CINDEX', N'CIndex', 2, NULL, 0, 0, 0, 0, 0, 0, 0, 4, 'CINDEX', 11, 1, 0);

INSERT INTO tb_sys_template_field(id, owner_id, column_name, native_name, base_type, field_length, is_primary, is_visible, seq, sort_order, is_phone_enable, is_unique, is_phone_preview, normalized_id, normalized_name, db_type, db_access, db_option)
SELECT ROW_NUMBER() OVER (ORDER BY t.id, f.normalized_id) + @cid, t.id, f.column_name, f.native_name, f.base_type, f.field_length, f.is_primary, f.is_visible, f.seq, f.sort_order, f.is_phone_enable, f.is_unique, f.is_phone_preview, f.normalized_id, f.normalized_name, f.db_type, f.db_access, f.db_option
FROM #tmp t CROSS JOIN #tmpField f
WHERE t.table_type = 2;

-- clean temp table
DROP TABLE #tmp;
DROP TABLE #tmpField;", suppressTransaction: false);
        }
    }
}
