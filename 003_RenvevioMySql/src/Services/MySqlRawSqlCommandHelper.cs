/*
 * Builds MySQL raw SQL commands for three serial-number operations, turning a command id and
 * positional values into a RawSqlCommand. CreateCommand routes each id to its builder. Given an
 * empty sql text, a builder reads table and column names from the EF Core model, formats the
 * statement and passes it to CacheCommand; given a non-empty text, it skips that lookup. Each
 * builder then wraps the values as provider parameters and hands text and parameters to
 * IRawSqlCommandBuilder. Doubled braces survive String.Format as {n} placeholders, matched by
 * index to the parameter array.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Linq;
using System.Data.Common;

using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Services;

namespace Renvevio.MySql.Services
{
    public class MySqlRawSqlCommandHelper : RawSqlCommandHelper
    {
        /// <summary>
        /// Resolved on each call to get the parameter factory and the command builder; no other
        /// state is kept between calls.
        /// </summary>
        private readonly IDbSingletonDependencies _dependencies;
        public MySqlRawSqlCommandHelper(IDbSingletonDependencies dependencies)
        {
            _dependencies = dependencies;
        }
        /// <summary>
        /// Any command id other than the three listed yields null, so the caller must handle a
        /// missing command.
        /// </summary>
        protected override RawSqlCommand CreateCommand(IModel model, RawCommand commandId, string sql, params object[] parameter)
            => commandId switch
            {
                RawCommand.UpdateSerialLogStep => UpdateSerialLogStep(model, sql, parameter),
                RawCommand.UpdateSerialSetRecycle => UpdateSerialSetRecycle(model, sql, parameter),
                RawCommand.UpdateSerialSetReuse => UpdateSerialSetReuse(model, sql, parameter),
                _ => null,
            };

        /// <summary>
        /// Expects parameter[0] as the new update time, parameter[1] as the step added to the
        /// current number and parameter[2] as the row id. The SELECT returns the number after the
        /// step, e.g. CurrentNo 10 with step 5 returns 15, while Version also rises by one.
        /// </summary>
        private RawSqlCommand UpdateSerialLogStep(IModel model, string sql, object[] parameter)
        {
            if (String.IsNullOrEmpty(sql))
            {
                // Column names come from the model mapping rather than property names, so a
                // renamed column still produces valid SQL.
                var entityType = model.FindEntityType(typeof(DataSpecSerialLogEntity).FullName);
                var prop = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
                var tableName = entityType.GetTableName();
                var columnId = prop[nameof(DataSpecSerialLogEntity.Id)];
                var columnCurrentNo = prop[nameof(DataSpecSerialLogEntity.CurrentNo)];
                var columnVersion = prop[nameof(DataSpecSerialLogEntity.Version)];
                var columnUpdateDate = prop[nameof(DataSpecSerialLogEntity.UpdateTime)];
                // Table and column names are inserted by String.Format and quoted with backticks;
                // only the values travel as parameters.
                sql = String.Format(
@"START TRANSACTION;
UPDATE `{0}` SET `{1}` = {{0}},`{2}` = `{2}` + 1,`{3}` = `{3}` + {{1}} WHERE `{4}` = {{2}};
SELECT `{3}` FROM `{0}` WHERE `{4}` = {{2}};
COMMIT;", tableName, columnUpdateDate.GetColumnName(), columnVersion.GetColumnName(), columnCurrentNo.GetColumnName(), columnId.GetColumnName());
                CacheCommand(new CacheCommandEventArgs(RawCommand.UpdateSerialLogStep, sql));
            }
            var dpf = _dependencies.GetService<IDbProviderFactory>();
            var p0 = dpf.CreateParameter(); p0.Value = parameter[0];
            var p1 = dpf.CreateParameter(); p1.Value = parameter[1];
            var p2 = dpf.CreateParameter(); p2.Value = parameter[2];
            return _dependencies.GetService<IRawSqlCommandBuilder>().Build(sql, new DbParameter[] { p0, p1, p2 });
        }

        /// <summary>
        /// Only three values come from the caller: parameter[0] owner, parameter[1] a time,
        /// parameter[2] one value written to TemplateId, FieldId and RecordId. The state match 1
        /// and the new state 0 are fixed in p1 and p4.
        /// </summary>
        private RawSqlCommand UpdateSerialSetRecycle(IModel model, string sql, object[] parameter)
        {
            if (String.IsNullOrEmpty(sql))
            {
                var entityType = model.FindEntityType(typeof(DataSpecSerialSetEntity).FullName);
                var prop = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
                var tableName = entityType.GetTableName();
                var pOwner = prop[nameof(DataSpecSerialSetEntity.Owner)];
                var pState = prop[nameof(DataSpecSerialSetEntity.State)];
                var pExpiredDate = prop[nameof(DataSpecSerialSetEntity.ExpiredDate)];
                var pUpdateDate = prop[nameof(DataSpecSerialSetEntity.UpateDate)];
                var pTemplateId = prop[nameof(DataSpecSerialSetEntity.TemplateId)];
                var pFieldId = prop[nameof(DataSpecSerialSetEntity.FieldId)];
                var pRecordId = prop[nameof(DataSpecSerialSetEntity.RecordId)];
                // Rows of the owner in state 1 whose ExpiredDate is earlier than the given time
                // move to state 0; that same time becomes both their ExpiredDate and update date.
                sql = String.Format(
@"UPDATE `{0}` SET `{1}` = {{4}},`{2}` = {{2}},`{3}` = {{2}},`{4}` = {{3}},`{5}` = {{3}},`{6}` = {{3}}
WHERE `{7}` = {{0}} AND `{1}` = {{1}} AND `{2}` < {{2}}",
tableName,
pState.GetColumnName(),
pExpiredDate.GetColumnName(),
pUpdateDate.GetColumnName(),
pTemplateId.GetColumnName(),
pFieldId.GetColumnName(),
pRecordId.GetColumnName(),
pOwner.GetColumnName());
                CacheCommand(new CacheCommandEventArgs(RawCommand.UpdateSerialSetRecycle, sql));
            }
            var dpf = _dependencies.GetService<IDbProviderFactory>();
            var p0 = dpf.CreateParameter(); p0.Value = parameter[0];
            var p1 = dpf.CreateParameter(); p1.Value = 1;
            var p2 = dpf.CreateParameter(); p2.Value = parameter[1];
            var p3 = dpf.CreateParameter(); p3.Value = parameter[2];
            var p4 = dpf.CreateParameter(); p4.Value = 0;
            return _dependencies.GetService<IRawSqlCommandBuilder>().Build(sql, new DbParameter[] { p0, p1, p2, p3, p4 });
        }

        /// <summary>
        /// Needs twelve values: 0 to 3 select rows by owner, periodic code, Seq lower bound and
        /// current state, 4 is the row limit, and 5 to 11 are the new UserId, TemplateId, FieldId,
        /// RecordId, State, ExpiredDate and update date.
        /// </summary>
        private RawSqlCommand UpdateSerialSetReuse(IModel model, string sql, object[] parameter)
        {
            if (String.IsNullOrEmpty(sql))
            {
                var entityType = model.FindEntityType(typeof(DataSpecSerialSetEntity).FullName);
                var prop = entityType.GetProperties().ToDictionary(e => e.Name, e => e);
                var tableName = entityType.GetTableName();
                var pId = prop[nameof(DataSpecSerialSetEntity.Id)];
                var pOwner = prop[nameof(DataSpecSerialSetEntity.Owner)];
                var pPeriodicCode = prop[nameof(DataSpecSerialSetEntity.PeriodicCode)];
                var pSeqId = prop[nameof(DataSpecSerialSetEntity.Seq)];
                var pUserId = prop[nameof(DataSpecSerialSetEntity.UserId)];
                var pTemplateId = prop[nameof(DataSpecSerialSetEntity.TemplateId)];
                var pFieldId = prop[nameof(DataSpecSerialSetEntity.FieldId)];
                var pRecordId = prop[nameof(DataSpecSerialSetEntity.RecordId)];
                var pState = prop[nameof(DataSpecSerialSetEntity.State)];
                var pExpiredDate = prop[nameof(DataSpecSerialSetEntity.ExpiredDate)];
                var pUpdateDate = prop[nameof(DataSpecSerialSetEntity.UpateDate)];
                // Ids are first copied into temporary table `t`, ordered by Seq and limited by
                // {4}, so the UPDATE and the later SELECT act on the same rows. The UPDATE
                // re-checks the old state {3}, and the SELECT returns only rows now in the new
                // state {9}, for example the next 5 free sequence numbers above the given Seq.
                // Temporary tables in MySQL belong to one connection, and the final DROP removes
                // `t`.
                sql = String.Format(
@"START TRANSACTION;
CREATE TEMPORARY TABLE `t` (SELECT `{1}` FROM `{0}` WHERE `{9}` = {{0}} AND `{10}` = {{1}} AND `{11}` > {{2}} AND `{6}` = {{3}} ORDER BY `{11}` LIMIT {{4}});
UPDATE `{0}`,`t` SET `{2}` = {{5}}, `{3}` = {{6}}, `{4}` = {{7}}, `{5}` = {{8}}, `{6}` = {{9}}, `{7}` = {{10}}, `{8}` = {{11}}
WHERE  `{0}`.`{1}` = `t`.`{1}` AND `{6}` = {{3}};
COMMIT;
SELECT `{0}`.* FROM `{0}` JOIN `t` ON `{0}`.`{1}` = `t`.`{1}` WHERE `{6}` = {{9}} ORDER BY `{11}` LIMIT {{4}};
DROP TEMPORARY TABLE `t`;", tableName, pId.GetColumnName(), pUserId.GetColumnName(), pTemplateId.GetColumnName(), pFieldId.GetColumnName(),
pRecordId.GetColumnName(), pState.GetColumnName(), pExpiredDate.GetColumnName(), pUpdateDate.GetColumnName(), pOwner.GetColumnName(), pPeriodicCode.GetColumnName(), pSeqId.GetColumnName());
                CacheCommand(new CacheCommandEventArgs(RawCommand.UpdateSerialSetReuse, sql));
            }
            var dpf = _dependencies.GetService<IDbProviderFactory>();
            var p0 = dpf.CreateParameter(); p0.Value = parameter[0];
            var p1 = dpf.CreateParameter(); p1.Value = parameter[1];
            var p2 = dpf.CreateParameter(); p2.Value = parameter[2];
            var p3 = dpf.CreateParameter(); p3.Value = parameter[3];
            var p4 = dpf.CreateParameter(); p4.Value = parameter[4];
            var p5 = dpf.CreateParameter(); p5.Value = parameter[5];
            var p6 = dpf.CreateParameter(); p6.Value = parameter[6];
            var p7 = dpf.CreateParameter(); p7.Value = parameter[7];
            var p8 = dpf.CreateParameter(); p8.Value = parameter[8];
            var p9 = dpf.CreateParameter(); p9.Value = parameter[9];
            var p10 = dpf.CreateParameter(); p10.Value = parameter[10];
            var p11 = dpf.CreateParameter(); p11.Value = parameter[11];
            // The array order must match the placeholder indexes; swapping any two values changes
            // which column receives which value.
            return _dependencies.GetService<IRawSqlCommandBuilder>().Build(sql, new DbParameter[] { p0, p1, p2, p3, p4, p5, p6, p7, p8, p9, p10, p11 });
        }
    }
}
