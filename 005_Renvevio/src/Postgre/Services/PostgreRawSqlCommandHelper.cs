/*
 * Builds PostgreSQL raw SQL commands for three serial-number updates, chosen by command id. When a
 * builder receives no SQL text, it reads the table and column names from the EF Core model,
 * formats a double-quoted statement, and registers it with the base class through CacheCommand.
 * When it receives text, it skips that work. Either way it wraps the positional values in provider
 * DbParameters and returns a RawSqlCommand from the injected IRawSqlCommandBuilder, so the order
 * of the values in the parameter array must match the placeholder indices in the SQL.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Data.Common;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Services;

namespace Renvevio.Postgre.Services
{
    /// <summary>
    /// The base class calls this override. It holds no state of its own apart from the dependency
    /// container.
    /// </summary>
    public class PostgreRawSqlCommandHelper : RawSqlCommandHelper
    {
        /// <summary>
        /// Gives access to IDbProviderFactory and IRawSqlCommandBuilder, which are looked up again
        /// on every command creation.
        /// </summary>
        private readonly IDbSingletonDependencies _dependencies;

        public PostgreRawSqlCommandHelper(IDbSingletonDependencies dependencies)
        {
            _dependencies = dependencies;
        }

        protected override RawSqlCommand CreateCommand(IModel model, RawCommand commandId, string sql, params object[] parameter)
        {
            // Any id other than the three serial updates falls through to default, so the caller
            // gets null and no SQL is built.
            return commandId switch
            {
                RawCommand.UpdateSerialLogStep => UpdateSerialLogStep(model, sql, parameter),
                RawCommand.UpdateSerialSetRecycle => UpdateSerialSetRecycle(model, sql, parameter),
                RawCommand.UpdateSerialSetReuse => UpdateSerialSetReuse(model, sql, parameter),
                _ => default,
            };
        }

        /// <summary>
        /// 更新流水號邏輯步距;步距由Request傳入,服務預設使用快取之步距;
        /// 快取名稱conf:dataspec:serial:{流水號範本編號}:logstep;連線名稱和流水號名稱傳入識別;
        /// Skip Migration and use direct call SQL because of migration performance issue of Npgsql;
        /// </summary>
        /// <param name="model"></param>
        /// <param name="sql"></param>
        /// <param name="parameter"></param>
        /// <returns>null or any result</returns>
        RawSqlCommand UpdateSerialLogStep(IModel model, string sql, params object[] parameter)
        {
            //準備RawSqlCommand
            if (string.IsNullOrEmpty(sql))
            {
                //指定EntityType
                var entityType = model.FindEntityType(typeof(DataSpecSerialLogEntity).FullName);
                // The map is keyed by CLR property name, so each lookup below throws
                // KeyNotFoundException if the entity has no property of that exact name;
                // DataSpecSerialLogEntity must also be mapped in the model.
                var propertyMap = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
                //Table Name
                var tableName = entityType.GetTableName();
                //需要的欄位
                var columnId = propertyMap["Id"];//資料編號
                var columnCurrentNo = propertyMap["CurrentNo"];//目前號碼
                var columnVersion = propertyMap["Version"];//版本號
                // In the statement formatted below, the doubled braces survive string.Format as
                // {0} to {2}: {0} is the new UpdateTime, {1} the step added to CurrentNo and {2}
                // the row Id. Version grows by one per call, and RETURNING gives the value after
                // the update, so CurrentNo 100 with step 10 returns 110.
                var columnUpdateTime = propertyMap["UpdateTime"];//最後更新時間
                                                                 //Npgsql不支援sql常數;
                sql = string.Format(@"UPDATE ""{0}"" SET ""{1}"" = {{0}},""{2}"" = ""{2}"" + 1,""{3}"" = ""{3}"" + {{1}} WHERE ""{4}"" = {{2}} RETURNING ""{5}"" ",
                     tableName, columnUpdateTime.GetColumnName(), columnVersion.GetColumnName(), columnCurrentNo.GetColumnName(),//SET
                     columnId.GetColumnName(),//WHERE
                     columnCurrentNo.GetColumnName()//RETURNING
                     );
                // Registers the generated text under this command id; any later call that receives
                // non-empty sql goes straight to parameter binding.
                base.CacheCommand(new CacheCommandEventArgs(RawCommand.UpdateSerialLogStep, sql));
            }
            // New parameter objects are made on every call, even for cached SQL. Values are read
            // by position without checks, so an array with fewer than three elements throws
            // IndexOutOfRangeException.
            var dbFactory = _dependencies.GetService<IDbProviderFactory>();
            DbParameter parameter0 = dbFactory.CreateParameter();
            parameter0.Value = parameter[0];//UpdateTime
            DbParameter parameter1 = dbFactory.CreateParameter();
            parameter1.Value = parameter[1];//LogStep
            DbParameter parameter2 = dbFactory.CreateParameter();
            parameter2.Value = parameter[2];//SerialLogId
            return _dependencies.GetService<IRawSqlCommandBuilder>().Build(sql, new DbParameter[] { parameter0, parameter1, parameter2 });
        }

        /// <summary>
        /// 回收自己之流水號;
        /// 快取名稱conf:dataspec:serial:{流水號範本編號}:logstep;連線名稱和流水號名稱傳入識別;
        /// Skip Migration and use direct call SQL because of migration performance issue of Npgsql;
        /// </summary>
        /// <param name="model"></param>
        /// <param name="sql"></param>
        /// <param name="parameter"></param>
        /// <returns>Updated row count</returns>
        RawSqlCommand UpdateSerialSetRecycle(IModel model, string sql, object[] parameter)
        {
            //準備RawSqlCommand
            if (string.IsNullOrEmpty(sql))
            {
                //指定EntityType
                var entityType = model.FindEntityType(typeof(DataSpecSerialSetEntity).FullName);
                // Same model lookup as above, here against DataSpecSerialSetEntity; double-quoting
                // keeps the mapped names case-sensitive in PostgreSQL.
                var propertyMap = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
                //Table Name
                var tableName = entityType.GetTableName();
                //需要的欄位
                var columnOwner = propertyMap["Owner"];
                var columnExpiredDate = propertyMap["ExpiredDate"];
                var columnState = propertyMap["State"];
                var columnTemplateId = propertyMap["TemplateId"];
                var columnFieldId = propertyMap["FieldId"];
                var columnRecordId = propertyMap["RecordId"];
                // In the statement below, {0} is the owner, {1} the constant 1 matched against
                // State, {2} the date compared with ExpiredDate by strict less-than, {3} the
                // caller's third value and {4} the constant 0 written to State. For example, rows
                // of that owner in State 1 with an earlier ExpiredDate move to State 0.
                var columnUpateDate = propertyMap["UpateDate"];
                //沒有PK;以裝置編號、樣版、欄位和到期日識別;
                sql = string.Format(@"UPDATE ""{0}"" SET ""{1}"" = {{4}},""{2}"" = {{2}},""{3}"" = {{2}},""{4}"" = {{3}},""{5}"" = {{3}},""{6}"" = {{3}} WHERE ""{7}"" = {{0}} AND ""{1}"" = {{1}} AND ""{2}"" < {{2}}",
                    tableName, columnState.GetColumnName(), columnExpiredDate.GetColumnName(), columnUpateDate.GetColumnName(), columnTemplateId.GetColumnName(), columnFieldId.GetColumnName(), columnRecordId.GetColumnName(), columnOwner.GetColumnName()//SET
                    );
                // Cached under its own id, separate from the other two statements.
                base.CacheCommand(new CacheCommandEventArgs(RawCommand.UpdateSerialSetRecycle, sql));
            }
            var dbFactory = _dependencies.GetService<IDbProviderFactory>();
            DbParameter parameter0 = dbFactory.CreateParameter();
            parameter0.Value = parameter[0];//Owner
            DbParameter parameter1 = dbFactory.CreateParameter();
            // Both State values are fixed here rather than passed in, so only parameter[0] to
            // parameter[2] are read.
            parameter1.Value = 1;//State
            DbParameter parameter2 = dbFactory.CreateParameter();
            parameter2.Value = parameter[1];//ExpiredDate
            DbParameter parameter3 = dbFactory.CreateParameter();
            parameter3.Value = parameter[2];//UpateDate
            DbParameter parameter4 = dbFactory.CreateParameter();
            parameter4.Value = 0;//State
            return _dependencies.GetService<IRawSqlCommandBuilder>().Build(sql, new DbParameter[] { parameter0, parameter1, parameter2, parameter3, parameter4 });
        }


        /// <summary>
        /// 重新啟用過期Backup或Using之流水號;使用Backup1000;
        /// 快取名稱conf:dataspec:serial:{流水號範本編號}:logstep;連線名稱和流水號名稱傳入識別;
        /// Skip Migration and use direct call SQL because of migration performance issue of Npgsql;
        /// </summary>
        /// <param name="model"></param>
        /// <param name="sql"></param>
        /// <param name="parameter"></param>
        /// <returns>Updated rows</returns>
        RawSqlCommand UpdateSerialSetReuse(IModel model, string sql, object[] parameter)
        {
            //準備RawSqlCommand
            if (string.IsNullOrEmpty(sql))
            {
                //指定EntityType
                var entityType = model.FindEntityType(typeof(DataSpecSerialSetEntity).FullName);
                var propertyMap = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
                //Table Name
                var tableName = entityType.GetTableName();
                //需要的欄位
                var columnId = propertyMap["Id"];
                var columnOwner = propertyMap["Owner"];
                var columnPeriodicCode = propertyMap["PeriodicCode"];
                var columnSeq = propertyMap["Seq"];
                var columnUserId = propertyMap["UserId"];
                var columnTemplateId = propertyMap["TemplateId"];
                var columnFieldId = propertyMap["FieldId"];
                var columnRecordId = propertyMap["RecordId"];
                var columnState = propertyMap["State"];
                var columnExpiredDate = propertyMap["ExpiredDate"];
                // The CTE picks at most {4} rows for owner {0} and periodic code {1} whose Seq
                // exceeds {2} and whose State equals {3}, lowest Seq first. The UPDATE joins back
                // on Id, overwrites user, template, field, record, state, expiry and update date
                // with {5} to {11}, and returns the full updated rows. For example, a limit of
                // 1000 with Seq above 500 takes the 1000 lowest Seq values above 500.
                var columnUpateDate = propertyMap["UpateDate"];
                //FOR UPDATE目前無法回退;
                //https://www.npgsql.org/doc/types/datetime.html
                //秒級別;
                sql = string.Format(@"WITH ""CTE"" AS (SELECT * FROM ""{0}"" WHERE ""{8}"" = {{0}} AND ""{9}"" = {{1}} AND ""{10}"" > {{2}} AND ""{5}"" = {{3}} ORDER BY ""{10}"" LIMIT {{4}} ) UPDATE ""{0}"" SET ""{1}"" = {{5}}, ""{2}"" = {{6}}, ""{3}"" = {{7}}, ""{4}"" = {{8}}, ""{5}"" = {{9}}, ""{6}"" = {{10}}, ""{7}"" = {{11}} FROM ""CTE"" WHERE ""{0}"".""{11}"" = ""CTE"".""{11}"" RETURNING ""{0}"".*;", tableName, columnUserId.GetColumnName(), columnTemplateId.GetColumnName(), columnFieldId.GetColumnName(), columnRecordId.GetColumnName(),
//SET
columnState.GetColumnName(), columnExpiredDate.GetColumnName(), columnUpateDate.GetColumnName(),
columnOwner.GetColumnName(), columnPeriodicCode.GetColumnName(), columnSeq.GetColumnName(), columnId.GetColumnName()//CTE
);
                // Cached under its own id, the same as the other two builders.
                base.CacheCommand(new CacheCommandEventArgs(RawCommand.UpdateSerialSetReuse, sql));
            }
            // All twelve values are copied across by position, so parameter must hold at least
            // twelve elements in exactly this order; the State at index 3 filters the rows and the
            // one at index 9 is written.
            var dbFactory = _dependencies.GetService<IDbProviderFactory>();
            DbParameter parameter0 = dbFactory.CreateParameter();
            parameter0.Value = parameter[0];//Owner
            DbParameter parameter1 = dbFactory.CreateParameter();
            parameter1.Value = parameter[1];//PeriodicCode
            DbParameter parameter2 = dbFactory.CreateParameter();
            parameter2.Value = parameter[2];//Seq
            DbParameter parameter3 = dbFactory.CreateParameter();
            parameter3.Value = parameter[3];//State
            DbParameter parameter4 = dbFactory.CreateParameter();
            parameter4.Value = parameter[4];//take-1000
            DbParameter parameter5 = dbFactory.CreateParameter();
            parameter5.Value = parameter[5];//UserId
            DbParameter parameter6 = dbFactory.CreateParameter();
            parameter6.Value = parameter[6];//TemplateId
            DbParameter parameter7 = dbFactory.CreateParameter();
            parameter7.Value = parameter[7];//FieldId
            DbParameter parameter8 = dbFactory.CreateParameter();
            parameter8.Value = parameter[8];//RecordId
            DbParameter parameter9 = dbFactory.CreateParameter();
            parameter9.Value = parameter[9];//State
            DbParameter parameter10 = dbFactory.CreateParameter();
            parameter10.Value = parameter[10];//ExpiredDate
            DbParameter parameter11 = dbFactory.CreateParameter();
            parameter11.Value = parameter[11];//UpateDate
            return _dependencies.GetService<IRawSqlCommandBuilder>().Build(sql, new DbParameter[] {
                parameter0, parameter1, parameter2, parameter3, parameter4,
                parameter5, parameter6, parameter7, parameter8, parameter9, parameter10, parameter11 });
        }

    }
}
