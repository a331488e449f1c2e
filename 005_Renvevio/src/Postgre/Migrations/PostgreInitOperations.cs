/*
 * Supplies PostgreSQL-specific SQL for database initialization by overriding hooks of
 * DatabaseInitOperations. Three builders assemble CREATE VIEW commands over the system user,
 * department and workflow tables, aliasing fixed source columns to the names carried in
 * dataFields, so the list's order decides which source column lands in which view column. The
 * builders only return built commands and never run them. Two seeding methods add raw SQL to a
 * MigrationBuilder, and the date seed reads the numbers the ordinal seed writes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvevio.Migrations;
using Renvevio.DomainModels;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Npgsql;

namespace Renvevio.Postgre.Migrations
{
    public class PostgreInitOperations : DatabaseInitOperations
    {
        public PostgreInitOperations() : base()
        {

        }

        /// <summary>
        /// Builds a view joining each active, non-deleted user to departments through
        /// tb_sys_user_org. dataFields needs at least seven entries, naming in order the columns
        /// for user id, user name, login name, mobile, email, department id and department name.
        /// Both joins are LEFT JOIN, so a user with no org link still appears with null department
        /// columns, and a user with several links appears once per link.
        /// </summary>
        protected override IRelationalCommand BuildUserViewCommand(DbContext dbContext,
           DataSheetEntity table, IReadOnlyList<DataFieldEntity> dataFields)
        {
            // The two-argument DelimitIdentifier treats its second argument as a schema, used here
            // to emit alias-qualified names such as "u"."id".
            var sqlHelper = dbContext.GetService<ISqlGenerationHelper>();

            var commandBuilder = dbContext.GetService<IRelationalCommandBuilderFactory>().Create();
            // Plain CREATE VIEW fails if the view already exists. Because the filter is <> true, a
            // user whose is_deleted is NULL is also left out, since NULL <> true is not true.
            commandBuilder.Append("CREATE VIEW ")
                .Append(sqlHelper.DelimitIdentifier(table.TableName))
                .Append(" AS SELECT ")
                .Append(" " + sqlHelper.DelimitIdentifier("id", "u") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[0].Column))
                .Append("," + sqlHelper.DelimitIdentifier("user_name", "u") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[1].Column))
                .Append("," + sqlHelper.DelimitIdentifier("login_name", "u") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[2].Column))
                .Append("," + sqlHelper.DelimitIdentifier("mobile", "u") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[3].Column))
                .Append("," + sqlHelper.DelimitIdentifier("email", "u") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[4].Column))
                .Append("," + sqlHelper.DelimitIdentifier("id", "d") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[5].Column))
                .Append("," + sqlHelper.DelimitIdentifier("dept_name", "d") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[6].Column))
                .Append(" FROM " + sqlHelper.DelimitIdentifier("tb_sys_user") + " " + sqlHelper.DelimitIdentifier("u") + @"
LEFT JOIN " + sqlHelper.DelimitIdentifier("tb_sys_user_org") + " " + sqlHelper.DelimitIdentifier("ud") + " ON " + sqlHelper.DelimitIdentifier("id", "u") + @" = " + sqlHelper.DelimitIdentifier("user_id", "ud") + @" 
LEFT JOIN " + sqlHelper.DelimitIdentifier("tb_sys_dept") + " " + sqlHelper.DelimitIdentifier("d") + " ON " + sqlHelper.DelimitIdentifier("dept_id", "ud") + " = " + sqlHelper.DelimitIdentifier("id", "d") + @"
WHERE " + sqlHelper.DelimitIdentifier("is_deleted", "u") + " <> true AND " + sqlHelper.DelimitIdentifier("is_active", "u") + " = true");
            
            return commandBuilder.Build();
        }

        /// <summary>
        /// Pairs each department with its parent through a self-join of tb_sys_dept, where d1 is
        /// the department and d2 its parent. dataFields needs five entries: department id, number
        /// and name, then parent id and parent name. A department whose parent_id is null or
        /// matches no row still appears, with null parent columns.
        /// </summary>
        protected override IRelationalCommand BuildDeptViewCommand(DbContext dbContext,
           DataSheetEntity table, IReadOnlyList<DataFieldEntity> dataFields)
        {
            var sqlHelper = dbContext.GetService<ISqlGenerationHelper>();

            var commandBuilder = dbContext.GetService<IRelationalCommandBuilderFactory>().Create();
            commandBuilder.Append("CREATE VIEW ")
                .Append(sqlHelper.DelimitIdentifier(table.TableName))
                .Append(" AS SELECT ")
                .Append(" " + sqlHelper.DelimitIdentifier("id", "d1") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[0].Column))
                .Append("," + sqlHelper.DelimitIdentifier("dept_number", "d1") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[1].Column))
                .Append("," + sqlHelper.DelimitIdentifier("dept_name", "d1") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[2].Column))
                .Append("," + sqlHelper.DelimitIdentifier("id", "d2") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[3].Column))
                .Append("," + sqlHelper.DelimitIdentifier("dept_name", "d2") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[4].Column))
                .Append(" FROM " + sqlHelper.DelimitIdentifier("tb_sys_dept") + " " + sqlHelper.DelimitIdentifier("d1") + @" LEFT JOIN " + sqlHelper.DelimitIdentifier("tb_sys_dept") + " " + sqlHelper.DelimitIdentifier("d2") + " ON " + sqlHelper.DelimitIdentifier("parent_id", "d1") + " = " + sqlHelper.DelimitIdentifier("id", "d2"));
            
            return commandBuilder.Build();
        }

        /// <summary>
        /// Yields one row per workflow instance and task-log pair, with task, activity, creator and
        /// handler details added.
        /// </summary>
        protected override IRelationalCommand BuildWorkflowViewCommand(DbContext dbContext,
            DataSheetEntity table, IReadOnlyList<DataFieldEntity> dataFields)
        {
            var sqlHelper = dbContext.GetService<ISqlGenerationHelper>();

            var commandBuilder = dbContext.GetService<IRelationalCommandBuilderFactory>().Create();
            // Advances once per alias, so the sixteen dataFields entries map to the selected
            // expressions in append order; moving or inserting a column shifts every later
            // mapping.
            var columnIndex = 0;
            // CREATE OR REPLACE rebuilds this view in place if it exists. Each CASE maps numeric
            // codes to fixed labels, and its ELSE reuses a listed label: unknown activity_type
            // gets code 2's label, unknown deal_type codes get code 1's. A null creator or handler
            // name, including when the user join finds no row, becomes an empty string. An
            // instance without task-log rows still yields one row with nulls.
            commandBuilder.Append("CREATE OR REPLACE VIEW ")
                .Append(sqlHelper.DelimitIdentifier(table.TableName))
                .Append(" AS SELECT ")
                .Append(" " + sqlHelper.DelimitIdentifier("id", "instance") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append("," + sqlHelper.DelimitIdentifier("id", "task_log") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append("," + sqlHelper.DelimitIdentifier("workflow_name", "instance") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append("," + sqlHelper.DelimitIdentifier("activity_name", "activity") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append(",CASE " + sqlHelper.DelimitIdentifier("activity_type", "activity") + " WHEN 1 THEN '起始任务' WHEN 2 THEN '普通任务' WHEN 3 THEN '转填任务' WHEN 4 THEN '抄送任务' WHEN 9 THEN '结束任务' ELSE '普通任务' END  AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append(",CASE " + sqlHelper.DelimitIdentifier("deal_type", "task_log") + " WHEN 1 THEN '提交' WHEN 2 THEN '回退' ELSE '提交' END AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append(",CASE " + sqlHelper.DelimitIdentifier("deal_type", "activity") + " WHEN 1 THEN '抢先' WHEN 2 THEN '并列' WHEN 3 THEN '会签' ELSE '抢先' END AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append(",CASE WHEN " + sqlHelper.DelimitIdentifier("user_name", "user1") + " IS NULL THEN '' ELSE " + sqlHelper.DelimitIdentifier("user_name", "user1") + " END AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append("," + sqlHelper.DelimitIdentifier("create_date", "task") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append(",CASE WHEN " + sqlHelper.DelimitIdentifier("user_name", "user2") + " IS NULL THEN '' ELSE " + sqlHelper.DelimitIdentifier("user_name", "user2") + " END AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append("," + sqlHelper.DelimitIdentifier("deal_date", "task_log") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append("," + sqlHelper.DelimitIdentifier("description", "task_log") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append("," + sqlHelper.DelimitIdentifier("submission_opinion", "task_log") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append("," + sqlHelper.DelimitIdentifier("opinion_note", "task_log") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append("," + sqlHelper.DelimitIdentifier("report_id", "task") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append("," + sqlHelper.DelimitIdentifier("flowend", "task") + " AS ")
                .Append(sqlHelper.DelimitIdentifier(dataFields[columnIndex++].Column))
                .Append(" FROM " + sqlHelper.DelimitIdentifier("tb_sys_workflow_instance") + " " + sqlHelper.DelimitIdentifier("instance") + @"
    left join " + sqlHelper.DelimitIdentifier("tb_sys_workflow_task_log") + " " + sqlHelper.DelimitIdentifier("task_log") + " on " + sqlHelper.DelimitIdentifier("id", "instance") + " = " + sqlHelper.DelimitIdentifier("instance_id", "task_log") + @"
    left join " + sqlHelper.DelimitIdentifier("tb_sys_workflow_task") + " " + sqlHelper.DelimitIdentifier("task") + " on " + sqlHelper.DelimitIdentifier("id", "task") + " = " + sqlHelper.DelimitIdentifier("task_id", "task_log") + @"
    left join " + sqlHelper.DelimitIdentifier("tb_sys_workflow_activity") + " " + sqlHelper.DelimitIdentifier("activity") + " on " + sqlHelper.DelimitIdentifier("activity_id", "task_log") + " = " + sqlHelper.DelimitIdentifier("id", "activity") + @"
    left join " + sqlHelper.DelimitIdentifier("tb_sys_user") + " " + sqlHelper.DelimitIdentifier("user1") + " on " + sqlHelper.DelimitIdentifier("create_user", "task") + " = " + sqlHelper.DelimitIdentifier("id", "user1") + @"
    left join " + sqlHelper.DelimitIdentifier("tb_sys_user") + " " + sqlHelper.DelimitIdentifier("user2") + " on " + sqlHelper.DelimitIdentifier("deal_user", "task_log") + " = " + sqlHelper.DelimitIdentifier("id", "user2"));
            
                return commandBuilder.Build();
        }

        /// <summary>
        /// Fills tb_pub_date with four runs of consecutive days from fixed start dates: 2000 days
        /// each for the first three runs, 1670 for the last. It inserts rows only if tb_pub_ordinal
        /// already holds ids 1 to 2000, as InitializeTablePubOrdinal writes.
        /// </summary>
        protected override void InitializeTablePubDate(MigrationBuilder builder)
        {
            // Each ordinal becomes an interval through text, e.g. id 5 gives '5 day', a five-day
            // interval, so a run starts the day after its start date. Unquoted names fold to lower
            // case in PostgreSQL, so TB_PUB_DATE and tb_pub_date are one table. The false argument
            // does not suppress the migration transaction.
            builder.Sql(@"
INSERT INTO tb_pub_date(id)
SELECT date('2009-12-31') + cast(cast(id as character varying) || ' day' as interval) FROM TB_PUB_ORDINAL WHERE id BETWEEN 1 AND 2000;

INSERT INTO TB_PUB_DATE(id)
SELECT date('2015-06-23') + cast(cast(id as character varying) || ' day' as interval) FROM TB_PUB_ORDINAL WHERE id BETWEEN 1 AND 2000;

INSERT INTO TB_PUB_DATE(id)
SELECT date('2020-12-13') + cast(cast(id as character varying) || ' day' as interval) FROM TB_PUB_ORDINAL WHERE id BETWEEN 1 AND 2000;

INSERT INTO TB_PUB_DATE(id)
SELECT date('2026-06-05') + cast(cast(id as character varying) || ' day' as interval)FROM TB_PUB_ORDINAL WHERE id BETWEEN 1 AND 1670;", false);
        }

        /// <summary>
        /// Inserts 1 to 2000 by cross-joining a two-value digit set with three ten-value sets, 2 ×
        /// 10 × 10 × 10 = 2000 rows; t1 = 1 and t2 = t3 = t4 = 9 give 1000 + 900 + 90 + 9 + 1 =
        /// 2000, and all zeros give 1.
        /// </summary>
        protected override void InitializeTablePubOrdinal(MigrationBuilder builder)
        {
            // The INSERT lists no columns, so num fills the table's first column.
            builder.Sql(@"INSERT INTO tb_pub_ordinal
SELECT(t1.id * 1000 + t2.id * 100 + t3.id * 10 + t4.id + 1) AS num FROM
(SELECT 0 AS id UNION ALL SELECT 1 AS id) t1
CROSS JOIN
(SELECT 0 AS id 
UNION SELECT 1 AS id 
UNION SELECT 2 AS id 
UNION SELECT 3 AS id 
UNION SELECT 4 AS id 
UNION SELECT 5 AS id 
UNION SELECT 6 AS id 
UNION SELECT 7 AS id 
UNION SELECT 8 AS id 
UNION SELECT 9 AS id) t2
CROSS JOIN 
(SELECT 0 AS id 
UNION SELECT 1 AS id 
UNION SELECT 2 AS id 
UNION SELECT 3 AS id 
UNION SELECT 4 AS id 
UNION SELECT 5 AS id 
UNION SELECT 6 AS id 
UNION SELECT 7 AS id 
UNION SELECT 8 AS id 
UNION SELECT 9 AS id) t3
CROSS JOIN
(SELECT 0 AS id 
UNION SELECT 1 AS id 
UNION SELECT 2 AS id 
UNION SELECT 3 AS id 
UNION SELECT 4 AS id 
UNION SELECT 5 AS id 
UNION SELECT 6 AS id 
UNION SELECT 7 AS id 
UNION SELECT 8 AS id 
UNION SELECT 9 AS id) t4
ORDER BY num;");
        }

        /// <summary>
        /// Resolves a file under scripts/postgre in the parent of the current working directory, so
        /// the result depends on where the process starts; working directory a/b and x.sql give
        /// a/scripts/postgre/x.sql.
        /// </summary>
        protected override string ScriptFile(string filename)
        {
            return Path.Combine(Path.GetDirectoryName(Directory.GetCurrentDirectory()), "scripts", "postgre", filename);
        }
    }
}
