/*
 * Overrides hooks of DatabaseInitOperations with Oracle-specific SQL. It locates script files,
 * fills the tb_pub_ordinal and tb_pub_date tables, and builds CREATE VIEW commands for user,
 * department and workflow views. The two table fillers pass literal SQL to MigrationBuilder.Sql.
 * The date filler reads tb_pub_ordinal, so it finds rows only once that table holds its values 1
 * to 2000. The three view builders quote every identifier through the context's SQL generation
 * helper and take the view name from the DataSheetEntity. They take the output column names from
 * the DataFieldEntity list, matching entries by position. No method keeps state between calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Oracle.ManagedDataAccess.Client;
using Renvevio.DomainModels;
using Renvevio.Migrations;

namespace Renvevio.Oracle.Migrations
{
    /// <summary>
    /// 实现 <see cref="DatabaseInitOperations"/> 的Oracle数据库初始化操作。
    /// </summary>
    public class OracleInitOperations : DatabaseInitOperations
    {
        /// <summary>
        /// 实例化<see cref="OracleInitOperations"/>的新实例。
        /// </summary>
        public OracleInitOperations()
        {
        }

        /// <summary>
        /// 返回脚本文件。
        /// </summary>
        protected override string ScriptFile(string filename)
        {
            // The path starts from the parent of the process's current working directory, not the
            // assembly location, so a working directory of root/bin resolves to
            // root/scripts/oracle/filename. When the working directory is itself a drive or
            // filesystem root, GetDirectoryName returns null and Path.Combine throws.
            return Path.Combine(Path.GetDirectoryName(Directory.GetCurrentDirectory()), "scripts",
                "oracle", filename);
        }

        /// <summary>
        /// 初始化日期数据。
        /// </summary>
        protected override void InitializeTablePubDate(MigrationBuilder builder)
        {
            var sb = new StringBuilder();
            // The BEGIN ... END anonymous PL/SQL block lets the four semicolon-separated inserts
            // go to Oracle as one command through a single Sql call, which Oracle would not accept
            // as bare separate statements.
            sb.Append("BEGIN ");

            sb.Append("INSERT INTO \"tb_pub_date\"(\"id\")");
            // Each block adds an ordinal id, taken as a day count, to a base date: id 1 gives the
            // day after the base and id 2000 the 2000th day after it.
            sb.Append("SELECT to_date('2009-12-31','yyyy-mm-dd') + \"id\" FROM \"tb_pub_ordinal\" WHERE \"id\" BETWEEN 1 AND 2000; ");

            // This base is the last day the first block reaches, which is its base plus 2000 days,
            // and the same holds for each later base, so the four ranges join with no gap and no
            // repeated day.
            sb.Append("INSERT INTO \"tb_pub_date\"(\"id\")");
            sb.Append("SELECT to_date('2015-06-23','yyyy-mm-dd') + \"id\" FROM \"tb_pub_ordinal\" WHERE \"id\" BETWEEN 1 AND 2000;");

            sb.Append("INSERT INTO \"tb_pub_date\"(\"id\")");
            sb.Append("SELECT to_date('2020-12-13','yyyy-mm-dd') + \"id\" FROM \"tb_pub_ordinal\" WHERE \"id\" BETWEEN 1 AND 2000;");

            sb.Append("INSERT INTO \"tb_pub_date\"(\"id\")");
            // The last block stops at 1670 instead of 2000, making 3 × 2000 + 1670 = 7670
            // consecutive days in total.
            sb.Append("SELECT to_date('2026-06-05','yyyy-mm-dd') + \"id\" FROM \"tb_pub_ordinal\" WHERE \"id\" BETWEEN 1 AND 1670;");

            sb.Append("END; ");

            // With suppressTransaction false, the block runs inside the migration's transaction
            // rather than on its own.
            builder.Sql(sb.ToString(), suppressTransaction: false);
        }

        /// <summary>
        /// 初始化序数数据。
        /// </summary>
        protected override void InitializeTablePubOrdinal(MigrationBuilder builder)
        {
            var sb = new StringBuilder();
            // The four derived tables act as digits: t1 takes 0 or 1, and t2 to t4 take 0 to 9.
            // Their cross join gives 2 × 10 × 10 × 10 = 2000 rows whose num runs from 1 (all
            // digits 0) to 2000 (digits 1, 9, 9, 9 → 1999 + 1), each value once. With no column
            // list, the single selected column must match the table's full column list.
            sb.Append("INSERT INTO \"tb_pub_ordinal\"")
                .Append(@"SELECT(t1.id * 1000 + t2.id * 100 + t3.id * 10 + t4.id + 1) AS num FROM
(SELECT 0 AS id from dual UNION ALL SELECT 1 AS id from dual) t1
CROSS JOIN
(SELECT 0 AS id  from dual
UNION SELECT 1 AS id from dual
UNION SELECT 2 AS id from dual
UNION SELECT 3 AS id from dual
UNION SELECT 4 AS id from dual
UNION SELECT 5 AS id from dual
UNION SELECT 6 AS id from dual
UNION SELECT 7 AS id from dual
UNION SELECT 8 AS id from dual
UNION SELECT 9 AS id from dual) t2
CROSS JOIN 
(SELECT 0 AS id from dual
UNION SELECT 1 AS id from dual
UNION SELECT 2 AS id from dual
UNION SELECT 3 AS id from dual
UNION SELECT 4 AS id from dual
UNION SELECT 5 AS id from dual
UNION SELECT 6 AS id from dual
UNION SELECT 7 AS id from dual
UNION SELECT 8 AS id from dual
UNION SELECT 9 AS id from dual) t3
CROSS JOIN
(SELECT 0 AS id from dual
UNION SELECT 1 AS id from dual
UNION SELECT 2 AS id from dual
UNION SELECT 3 AS id from dual
UNION SELECT 4 AS id from dual
UNION SELECT 5 AS id from dual
UNION SELECT 6 AS id from dual
UNION SELECT 7 AS id from dual
UNION SELECT 8 AS id from dual
UNION SELECT 9 AS id from dual) t4
ORDER BY num");
            builder.Sql(sb.ToString(), suppressTransaction: false);
        }

        /// <summary>
        /// 构建用户视图的命令。
        /// </summary>
        protected override IRelationalCommand BuildUserViewCommand(DbContext dbContext, DataSheetEntity table,
            IReadOnlyList<DataFieldEntity> dataFields)
        {
            // Quoting goes through the context's own helper, so identifiers use the provider's
            // delimiter. The two-argument DelimitIdentifier calls pass a table alias in the schema
            // slot, which yields alias-qualified column references such as u.id.
            var sqlGenerationHelper = dbContext.GetService<ISqlGenerationHelper>();
            // The builder only collects text. The command is returned without being executed and
            // carries no parameters, so every name is inlined in the SQL.
            var builder = dbContext.GetService<IRelationalCommandBuilderFactory>().Create();
            // Output column names come from dataFields by position, indexes 0 to 6, in the order
            // user id, user name, login name, mobile, email, department id and department name.
            // Fewer than seven entries fail at the indexer, and extra ones are ignored. Both joins
            // are LEFT JOINs, so a user with no tb_sys_user_org row still appears with null
            // department columns, and a user linked to several departments appears once per link.
            // A row whose is_deleted or is_active is NULL is dropped, because comparisons with
            // NULL are not true.
            builder.Append("CREATE VIEW ").Append(sqlGenerationHelper.DelimitIdentifier(table.TableName)).Append(" AS SELECT ")
                .Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("id", "u")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[0].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("user_name", "u")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[1].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("login_name", "u")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[2].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("mobile", "u")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[3].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("email", "u")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[4].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("id", "d")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[5].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("dept_name", "d")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[6].Column))
                .Append(" FROM ").Append(sqlGenerationHelper.DelimitIdentifier("tb_sys_user")).Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("u")).Append(@"
LEFT JOIN ").Append(sqlGenerationHelper.DelimitIdentifier("tb_sys_user_org")).Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("ud"))
                .Append(" ON ").Append(sqlGenerationHelper.DelimitIdentifier("id", "u")).Append(" = ").Append(sqlGenerationHelper.DelimitIdentifier("user_id", "ud")).Append(@" 
LEFT JOIN ").Append(sqlGenerationHelper.DelimitIdentifier("tb_sys_dept")).Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("d"))
                .Append(" ON ").Append(sqlGenerationHelper.DelimitIdentifier("dept_id", "ud")).Append(" = ").Append(sqlGenerationHelper.DelimitIdentifier("id", "d")).Append(@"
WHERE ").Append(sqlGenerationHelper.DelimitIdentifier("is_deleted", "u")).Append(" <> 1 AND ")
                .Append(sqlGenerationHelper.DelimitIdentifier("is_active", "u")).Append(" = 1");
            return builder.Build();
        }

        /// <summary>
        /// 构建部门视图的命令。
        /// </summary>
        protected override IRelationalCommand BuildDeptViewCommand(DbContext dbContext, DataSheetEntity table,
            IReadOnlyList<DataFieldEntity> dataFields)
        {
            var sqlGenerationHelper = dbContext.GetService<ISqlGenerationHelper>();
            var builder = dbContext.GetService<IRelationalCommandBuilderFactory>().Create();
            // Joins tb_sys_dept to itself: d1 is each department and d2 its parent through
            // d1.parent_id = d2.id, so dataFields[3] and [4] name the parent's id and name. A
            // department with no matching parent still appears, with those two columns null. Five
            // fields are read, indexes 0 to 4.
            builder.Append("CREATE VIEW ").Append(sqlGenerationHelper.DelimitIdentifier(table.TableName)).Append(" AS SELECT ")
                .Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("id", "d1")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[0].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("dept_number", "d1")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[1].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("dept_name", "d1")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[2].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("id", "d2")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[3].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("dept_name", "d2")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[4].Column))
                .Append(" FROM ").Append(sqlGenerationHelper.DelimitIdentifier("tb_sys_dept")).Append(" ")
                .Append(sqlGenerationHelper.DelimitIdentifier("d1"))
                .Append(" LEFT JOIN ").Append(sqlGenerationHelper.DelimitIdentifier("tb_sys_dept")).Append(" ")
                .Append(sqlGenerationHelper.DelimitIdentifier("d2"))
                .Append(" ON ").Append(sqlGenerationHelper.DelimitIdentifier("parent_id", "d1")).Append(" = ")
                .Append(sqlGenerationHelper.DelimitIdentifier("id", "d2"));
            return builder.Build();
        }

        /// <summary>
        /// 构建流程视图的命令。
        /// </summary>
        protected override IRelationalCommand BuildWorkflowViewCommand(DbContext dbContext, DataSheetEntity table,
            IReadOnlyList<DataFieldEntity> dataFields)
        {
            var sqlGenerationHelper = dbContext.GetService<ISqlGenerationHelper>();
            var builder = dbContext.GetService<IRelationalCommandBuilderFactory>().Create();
            // index advances once per output column, so the order of the Append calls decides
            // which dataFields entry names each column. Sixteen columns are read, indexes 0 to 15,
            // and inserting a column shifts every later one.
            var index = 0;
            // The CASE expressions turn codes into text labels. Any activity_type other than 1, 2,
            // 3, 4 or 9 gets the same label as 2, and any deal_type outside the listed values gets
            // the same label as 1. The left-join chain hangs task logs off each instance, then
            // attaches the task, activity, creating user and dealing user to each log. An instance
            // therefore yields one row per log. An instance with no logs yields a single row whose
            // log-side columns are null, except the CASE columns, which fall to their ELSE labels.
            builder.Append("CREATE VIEW ").Append(sqlGenerationHelper.DelimitIdentifier(table.TableName)).Append(" AS SELECT ")
                .Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("id", "instance")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("id", "task_log")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("workflow_name", "instance")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("activity_name", "activity")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",CASE ").Append(sqlGenerationHelper.DelimitIdentifier("activity_type", "activity")).Append(" WHEN 1 THEN '起始任务' WHEN 2 THEN '普通任务' WHEN 3 THEN '转填任务' WHEN 4 THEN '抄送任务' WHEN 9 THEN '结束任务' ELSE '普通任务' END  AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",CASE ").Append(sqlGenerationHelper.DelimitIdentifier("deal_type", "task_log")).Append(" WHEN 1 THEN '提交' WHEN 2 THEN '回退' ELSE '提交' END AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",CASE ").Append(sqlGenerationHelper.DelimitIdentifier("deal_type", "activity")).Append(" WHEN 1 THEN '抢先' WHEN 2 THEN '并列' WHEN 3 THEN '会签' ELSE '抢先' END AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",CASE ").Append(sqlGenerationHelper.DelimitIdentifier("user_name", "user1")).Append(" WHEN NULL THEN '' ELSE ").Append(sqlGenerationHelper.DelimitIdentifier("user_name", "user1")).Append(" END AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("create_date", "task")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",CASE ").Append(sqlGenerationHelper.DelimitIdentifier("user_name", "user2")).Append(" WHEN NULL THEN '' ELSE ").Append(sqlGenerationHelper.DelimitIdentifier("user_name", "user2")).Append(" END AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("deal_date", "task_log")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("description", "task_log")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("submission_opinion", "task_log")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("opinion_note", "task_log")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("report_id", "task")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(",").Append(sqlGenerationHelper.DelimitIdentifier("flowend", "task")).Append(" AS ")
                .Append(sqlGenerationHelper.DelimitIdentifier(dataFields[index++].Column))
                .Append(" FROM ").Append(sqlGenerationHelper.DelimitIdentifier("tb_sys_workflow_instance"))
                .Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("instance"))
                .Append(@"
    left join ").Append(sqlGenerationHelper.DelimitIdentifier("tb_sys_workflow_task_log")).Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("task_log"))
                .Append(" on ").Append(sqlGenerationHelper.DelimitIdentifier("id", "instance")).Append(" = ").Append(sqlGenerationHelper.DelimitIdentifier("instance_id", "task_log"))
                .Append(@"
    left join ").Append(sqlGenerationHelper.DelimitIdentifier("tb_sys_workflow_task")).Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("task"))
                .Append(" on ").Append(sqlGenerationHelper.DelimitIdentifier("id", "task")).Append(" = ").Append(sqlGenerationHelper.DelimitIdentifier("task_id", "task_log"))
                .Append(@"
    left join ").Append(sqlGenerationHelper.DelimitIdentifier("tb_sys_workflow_activity")).Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("activity"))
                .Append(" on ").Append(sqlGenerationHelper.DelimitIdentifier("activity_id", "task_log")).Append(" = ").Append(sqlGenerationHelper.DelimitIdentifier("id", "activity"))
                .Append(@"
    left join ").Append(sqlGenerationHelper.DelimitIdentifier("tb_sys_user")).Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("user1"))
                .Append(" on ").Append(sqlGenerationHelper.DelimitIdentifier("create_user", "task")).Append(" = ").Append(sqlGenerationHelper.DelimitIdentifier("id", "user1"))
                .Append(@"
    left join ").Append(sqlGenerationHelper.DelimitIdentifier("tb_sys_user")).Append(" ").Append(sqlGenerationHelper.DelimitIdentifier("user2"))
                .Append(" on ").Append(sqlGenerationHelper.DelimitIdentifier("deal_user", "task_log")).Append(" = ").Append(sqlGenerationHelper.DelimitIdentifier("id", "user2"));
            return builder.Build();
        }
    }
}
