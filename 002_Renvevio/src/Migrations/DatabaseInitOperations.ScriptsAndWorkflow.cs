/*
 * Seeds a database during migration: it turns the provider's SQL script files into migration SQL
 * operations and builds the system workflow view. The workflow method creates a template, a data
 * sheet, sixteen fields, a view and view fields, and adds them to the DbContext. It then executes
 * the CREATE VIEW statement from BuildWorkflowViewCommand right away on the context's connection.
 * Each view column is matched to a field by array position, so the field array order and the
 * SELECT list order must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Migrations
{
    public abstract partial class DatabaseInitOperations : IDatabaseInitializer
    {
        /// <summary>
        /// The provider's database function scripts: every *.sql file in the provider's script
        /// folder, in name order. No folder, no operations.
        /// </summary>
        protected virtual void CreateDatabaseFunction(MigrationBuilder builder)
        {
            // The folder is the directory part of the path ScriptFile returns for functions.sql,
            // so all function scripts must sit beside that name.
            var folder = Path.GetDirectoryName(ScriptFile("functions.sql"));
            // GetDirectoryName gives null or empty for a root or bare name; either case, like a
            // missing folder, adds no SQL.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return;

            // Ordinal comparison sorts by code point, so "B.sql" runs before "a.sql"; GetFiles
            // returns full paths from one folder, so this equals file-name order.
            foreach (var file in Directory.GetFiles(folder, "*.sql").OrderBy(e => e, StringComparer.Ordinal))
            {
                // tb_pub_city.sql holds the city rows, seeded by InitializeTablePubCity.
                if (string.Equals(Path.GetFileName(file), CityScript, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Each file's whole text becomes one SQL operation.
                builder.Sql(File.ReadAllText(file));
            }
        }

        /// <summary>
        /// The skip above compares this name ignoring case, so "TB_PUB_CITY.sql" is also left to
        /// InitializeTablePubCity.
        /// </summary>
        private const string CityScript = "tb_pub_city.sql";

        /// <summary>
        /// The city rows come from the provider's tb_pub_city.sql script when there is one.
        /// </summary>
        protected virtual void InitializeTablePubCity(MigrationBuilder builder)
        {
            var file = ScriptFile(CityScript);
            // A missing script seeds no city rows and raises no error.
            if (File.Exists(file))
            {
                builder.Sql(File.ReadAllText(file));
            }
        }

        /// <summary>
        /// The system workflow view: one row per workflow instance and task log entry, with the
        /// sixteen columns BuildWorkflowViewCommand selects, in that order.
        /// </summary>
        private void InitializeSystemWorkflowObject(IServiceProvider serviceProvider, DbContext context)
        {
            // User 2 is the administrator seeded by InitializeOrganizationEntity.
            const int userid = 2; //系统用户ID
            DateTime today = DateTime.Today;

            // The arguments 1, 1 and 16 equal the number of Next calls made below on each
            // generator: one template, one sheet and sixteen fields.
            var objectGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<TemplateEntity>(1);
            var tableGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<DataSheetEntity>(1);
            var fieldGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<DataFieldEntity>(16);
            var tableName = serviceProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();

            var viewTemplate = new TemplateEntity
            {
                Id = objectGenerator.Next(),
                Owner = (int)VirtualCategory.DataView,
                Type = 4,
                Name = "视图-系统流程",
                Seq = 0,
                State = true,
                CreateUser = userid,
                CreateDate = today,
                LastModUser = userid
            };
            var viewDataSheet = new DataSheetEntity
            {
                Id = tableGenerator.Next(),
                Owner = viewTemplate.Id,
                Type = 3,
                Name = "系统流程",
                State = true,
                CreateUser = userid,
                CreateDate = today
            };
            // The name is generated after the sheet Id is set, and the same name becomes the SQL
            // view name.
            viewDataSheet.TableName = tableName.GenerateNormalizedTableName(viewDataSheet);

            // BaseType and DataType both come from the same enum value.
            DataFieldEntity Field(DataFieldType type, string name) => new DataFieldEntity { BaseType = (short)type, DataType = (int)type, Name = name };
            var viewDataFields = new[]
            {
                Field(DataFieldType.Integer, "流程实例ID"),
                Field(DataFieldType.Integer, "流程日志ID"),
                Field(DataFieldType.Text, "流程名称"),
                Field(DataFieldType.Text, "任务名称"),
                Field(DataFieldType.Text, "任务类型"),
                Field(DataFieldType.Text, "处理方式"),
                Field(DataFieldType.Text, "审批方式"),
                Field(DataFieldType.Text, "创建人"),
                Field(DataFieldType.Datetime, "创建时间"),
                Field(DataFieldType.Text, "处理人"),
                Field(DataFieldType.Datetime, "处理时间"),
                Field(DataFieldType.Text, "说明"),
                Field(DataFieldType.Text, "提交意见"),
                Field(DataFieldType.Text, "意见备注"),
                Field(DataFieldType.Integer, "报表ID"),
                Field(DataFieldType.Integer, "流程结束")
            };
            // Seq equals the array position, which is the position BuildWorkflowViewCommand uses
            // for each alias.
            for (var i = 0; i < viewDataFields.Length; i++)
            {
                var col = viewDataFields[i];
                col.Id = fieldGenerator.Next();
                col.Owner = viewDataSheet.Id;
                col.Seq = i;
                // The column name is derived from the Id set just above, so the Id must come
                // first. Integer is passed for every field, so the Datetime field "创建时间" also gets
                // an Integer-based name.
                col.Column = tableName.GenerateNormalizedColumnName((int)DataFieldType.Integer, col.Id);
                col.NormalizedId = 0;
                // Keeping NormalizedName equal to Column makes the metadata match the view alias.
                col.NormalizedName = col.Column;
            }

            // The view shares its Id and name with the data sheet.
            var viewEntity = new ViewEntity
            {
                Id = viewDataSheet.Id,
                Name = viewDataSheet.TableName,
                NativeName = "系统流程",
                Distinct = false,
                CreateUser = userid,
                CreateDate = today,
                Reserve = true,
                Type = (int)ViewType.Normal,
                Owner = 0
            };
            // The projection is lazy and runs when AddRange enumerates it, after the loop has set
            // the Ids and Owners.
            var viewFields = viewDataFields.Select(e => new ViewFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Name = e.Name,
                Seq = e.Seq,
                Type = e.BaseType,
                SortOrder = 0,
                FieldId = 0
            });

            // These entities are only tracked; they are written when the caller saves.
            context.Add(viewTemplate);
            context.Add(viewDataSheet);
            context.AddRange(viewDataFields);
            context.Add(viewEntity);
            context.AddRange(viewFields);

            var viewCommand = BuildWorkflowViewCommand(context, viewDataSheet, viewDataFields);
            var connection = context.GetService<IRelationalConnection>();
            // CREATE VIEW runs now, before the tracked rows are saved, so the workflow, user and
            // activity tables it reads must already exist.
            viewCommand.ExecuteNonQuery(new RelationalCommandParameterObject(connection, null, null, context, null));
        }

        protected virtual IRelationalCommand BuildWorkflowViewCommand(DbContext dbContext, DataSheetEntity table, IReadOnlyList<DataFieldEntity> dataFields)
        {
            var commandBuilder = dbContext.GetService<IRelationalCommandBuilderFactory>().Create();
            // The index moves one place per alias and reaches 16; an array with fewer than sixteen
            // fields makes the indexer throw.
            var index = 0;
            // Unknown codes fall to the ELSE text; for example, activity_type 5 shows '普通任务'. A
            // NULL user name becomes ''. The LEFT JOINs keep an instance that has no log rows,
            // with the log-based columns NULL.
            commandBuilder.Append("CREATE VIEW ").Append(table.TableName).Append(" AS SELECT ")
                .Append(" instance.id AS ").Append(dataFields[index++].Column)
                .Append(",task_log.id AS ").Append(dataFields[index++].Column)
                .Append(",instance.workflow_name AS ").Append(dataFields[index++].Column)
                .Append(",activity.activity_name AS ").Append(dataFields[index++].Column)
                .Append(",CASE activity.activity_type WHEN 1 THEN '起始任务' WHEN 2 THEN '普通任务' WHEN 3 THEN '转填任务' WHEN 4 THEN '抄送任务' WHEN 9 THEN '结束任务' ELSE '普通任务' END AS ").Append(dataFields[index++].Column)
                .Append(",CASE task_log.deal_type WHEN 1 THEN '提交' WHEN 2 THEN '回退' ELSE '提交' END AS ").Append(dataFields[index++].Column)
                .Append(",CASE activity.deal_type WHEN 1 THEN '抢先' WHEN 2 THEN '并列' WHEN 3 THEN '会签' ELSE '抢先' END AS ").Append(dataFields[index++].Column)
                .Append(",CASE WHEN user1.user_name IS NULL THEN '' ELSE user1.user_name END AS ").Append(dataFields[index++].Column)
                .Append(",task.create_date AS ").Append(dataFields[index++].Column)
                .Append(",CASE WHEN user2.user_name IS NULL THEN '' ELSE user2.user_name END AS ").Append(dataFields[index++].Column)
                .Append(",task_log.deal_date AS ").Append(dataFields[index++].Column)
                .Append(",task_log.description AS ").Append(dataFields[index++].Column)
                .Append(",task_log.submission_opinion AS ").Append(dataFields[index++].Column)
                .Append(",task_log.opinion_note AS ").Append(dataFields[index++].Column)
                .Append(",task.report_id AS ").Append(dataFields[index++].Column)
                .Append(",task.flowend AS ").Append(dataFields[index++].Column)
                .Append(" FROM tb_sys_workflow_instance instance")
                .Append(" LEFT JOIN tb_sys_workflow_task_log task_log ON instance.id = task_log.instance_id")
                .Append(" LEFT JOIN tb_sys_workflow_task task ON task.id = task_log.task_id")
                .Append(" LEFT JOIN tb_sys_workflow_activity activity ON task_log.activity_id = activity.id")
                .Append(" LEFT JOIN tb_sys_user user1 ON task.create_user = user1.id")
                .Append(" LEFT JOIN tb_sys_user user2 ON task_log.deal_user = user2.id");
            // The command is only built here; InitializeSystemWorkflowObject executes it.
            return commandBuilder.Build();
        }
    }
}
