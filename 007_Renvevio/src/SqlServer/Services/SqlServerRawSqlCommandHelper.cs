/*
 * Builds SQL Server raw update commands for serial-number bookkeeping, picking one of three
 * builders by command id. When a builder gets no SQL text, it reads the table and column names
 * from the Entity Framework model, writes a statement with numbered placeholders and passes the
 * text to CacheCommand. When it gets text, it uses that text unchanged. Either way, it wraps the
 * caller's positional values in provider parameters and hands the text and parameters to the raw
 * command builder.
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

namespace Renvevio.SqlServer.Services
{
    public class SqlServerRawSqlCommandHelper : RawSqlCommandHelper
    {
        /// <summary>
        /// Used to resolve the parameter factory and the command builder on every call; no other
        /// state is kept between calls.
        /// </summary>
        private readonly IDbSingletonDependencies _dependencies;
        public SqlServerRawSqlCommandHelper(
            IDbSingletonDependencies dependencies)
        {
            _dependencies = dependencies;
        }
        /// <summary>
        /// Returns null for any command id other than the three serial updates, so callers must
        /// handle a null command.
        /// </summary>
        protected override RawSqlCommand CreateCommand(IModel model, RawCommand commandId, string sql, params object[] parameter)
        {
            return commandId switch
            {
                RawCommand.UpdateSerialLogStep => UpdateSerialLogStep(model, sql, parameter),
                RawCommand.UpdateSerialSetRecycle => UpdateSerialSetRecycle(model, sql, parameter),
                RawCommand.UpdateSerialSetReuse => UpdateSerialSetReuse(model, sql, parameter),
                _ => null,
            };
        }

        private RawSqlCommand UpdateSerialLogStep(IModel model, string sql, params object[] parameter)
        {
            // A non-empty sql is used as given, and only the empty case reads the model and builds
            // new text.
            if (string.IsNullOrEmpty(sql))
            {
                var type = model.FindEntityType(typeof(DataSpecSerialLogEntity).FullName);
                // Keys are CLR property names, so a property absent from the model makes the
                // indexers below throw KeyNotFoundException.
                var properties = type.GetProperties().ToDictionary(e => e.Name, e => e);
                var tableName = type.GetTableName();
                var idPropertyName = properties[nameof(DataSpecSerialLogEntity.Id)];
                var currentNoName = properties[nameof(DataSpecSerialLogEntity.CurrentNo)];
                var versionName = properties[nameof(DataSpecSerialLogEntity.Version)];
                var updateTimeName = properties[nameof(DataSpecSerialLogEntity.UpdateTime)];
                // Doubled braces leave literal {0}, {1} and {2} in the text. The single UPDATE
                // adds the step and returns the new value through OUTPUT INSERTED. For example,
                // with CurrentNo 100 and step 5, the row becomes 105, Version rises by one and 105
                // is returned.
                sql =
$@"UPDATE [{tableName}] SET [{updateTimeName.GetColumnName()}] = {{0}},[{versionName.GetColumnName()}] += 1,[{currentNoName.GetColumnName()}] += {{1}} OUTPUT INSERTED.[{currentNoName.GetColumnName()}] WHERE [{idPropertyName.GetColumnName()}] = {{2}}";
                CacheCommand(new CacheCommandEventArgs(RawCommand.UpdateSerialLogStep, sql));
            }
            // The values go in placeholder order: time, step, id. The parameter array must hold at
            // least three values.
            var dbProviderFactory = _dependencies.GetService<IDbProviderFactory>();
            var paramLit = dbProviderFactory.CreateParameter();
            paramLit.Value = parameter[0];//DateTime

            var paramStep = dbProviderFactory.CreateParameter();
            paramStep.Value = parameter[1];//long

            var paramId = dbProviderFactory.CreateParameter();
            paramId.Value = parameter[2];//Ulid
            return _dependencies.GetService<IRawSqlCommandBuilder>().Build(sql, new DbParameter[] { paramLit, paramStep, paramId });
        }
        private RawSqlCommand UpdateSerialSetRecycle(IModel model, string sql, params object[] parameter)
        {
            if (string.IsNullOrEmpty(sql))
            {
                var type = model.FindEntityType(typeof(DataSpecSerialSetEntity).FullName);
                var properties = type.GetProperties().ToDictionary(e => e.Name, e => e);
                var tableName = type.GetTableName();
                var owner = properties[nameof(DataSpecSerialSetEntity.Owner)];
                var expiredDateName = properties[nameof(DataSpecSerialSetEntity.ExpiredDate)];
                var stateName = properties[nameof(DataSpecSerialSetEntity.State)];
                var templateIdName = properties[nameof(DataSpecSerialSetEntity.TemplateId)];
                var fieldIdName = properties[nameof(DataSpecSerialSetEntity.FieldId)];
                var recordIdName = properties[nameof(DataSpecSerialSetEntity.RecordId)];
                var updateDateName = properties[nameof(DataSpecSerialSetEntity.UpateDate)];
                // Rows of owner {0} in state {1} whose expiry is earlier than {2} get state {4},
                // expiry and update date {2}, and template, field and record ids {3}.
                sql =
$@"UPDATE [{tableName}] SET [{stateName.GetColumnName()}] = {{4}},[{expiredDateName.GetColumnName()}] = {{2}},[{updateDateName.GetColumnName()}] = {{2}},[{templateIdName.GetColumnName()}] = {{3}},[{fieldIdName.GetColumnName()}] = {{3}},[{recordIdName.GetColumnName()}] = {{3}}
WHERE [{owner.GetColumnName()}] = {{0}} AND [{stateName.GetColumnName()}] = {{1}} AND [{expiredDateName.GetColumnName()}] < {{2}}";
                CacheCommand(new CacheCommandEventArgs(RawCommand.UpdateSerialSetRecycle, sql));
            }
            // Only parameter[0], parameter[1] and parameter[2] come from the caller, and the two
            // state values are fixed here.
            var dbProviderFactory = _dependencies.GetService<IDbProviderFactory>();
            var paramOwner = dbProviderFactory.CreateParameter();
            paramOwner.Value = parameter[0];//byte

            var paramStateCurrent = dbProviderFactory.CreateParameter();
            // Fills {1}, so only rows currently in the Occupy state are matched.
            paramStateCurrent.Value = (byte)SerialCodeState.Occupy;//byte

            var paramStateAvailabe = dbProviderFactory.CreateParameter();
            // Fills {2}, which serves both as the expiry cutoff and as the new expiry and update
            // date.
            paramStateAvailabe.Value = parameter[1];//DateTime

            var paramStateValue = dbProviderFactory.CreateParameter();
            // Fills {3}, the value written into the template, field and record id columns.
            paramStateValue.Value = parameter[2];

            var paramExpiredDateValue = dbProviderFactory.CreateParameter();
            // Fills {4}, the state assigned to matched rows, so they become Recyclable.
            paramExpiredDateValue.Value = (byte)SerialCodeState.Recyclable;//byte

            return _dependencies.GetService<IRawSqlCommandBuilder>().Build(sql, new DbParameter[] { paramOwner, paramStateCurrent, paramStateAvailabe, paramStateValue, paramExpiredDateValue });

        }
        private RawSqlCommand UpdateSerialSetReuse(IModel model, string sql, params object[] parameter)
        {
            if (string.IsNullOrEmpty(sql))
            {
                var type = model.FindEntityType(typeof(DataSpecSerialSetEntity).FullName);
                var properties = type.GetProperties().ToDictionary(e => e.Name, e => e);
                var tableName = type.GetTableName();
                var owner = properties[nameof(DataSpecSerialSetEntity.Owner)];
                var periodicCode = properties[nameof(DataSpecSerialSetEntity.PeriodicCode)];
                var seq = properties[nameof(DataSpecSerialSetEntity.Seq)];
                var userId = properties[nameof(DataSpecSerialSetEntity.UserId)];
                var templateId = properties[nameof(DataSpecSerialSetEntity.TemplateId)];
                var fieldId = properties[nameof(DataSpecSerialSetEntity.FieldId)];
                var recordId = properties[nameof(DataSpecSerialSetEntity.RecordId)];
                var stateName = properties[nameof(DataSpecSerialSetEntity.State)];
                var expiredDateName = properties[nameof(DataSpecSerialSetEntity.ExpiredDate)];
                var updateDateName = properties[nameof(DataSpecSerialSetEntity.UpateDate)];
                // The CTE takes at most {4} rows of owner {0} and periodic code {1} in state {3}
                // with Seq above {2}, lowest Seq first. Updating the CTE changes just those table
                // rows, and OUTPUT INSERTED.* returns them as updated. For example, with Seq > 10,
                // take 3 and candidates 11, 12, 15 and 20, rows 11, 12 and 15 are updated.
                sql =
$@"WITH [CTE] AS (SELECT TOP ({{4}}) * FROM [{tableName}] WHERE [{owner.GetColumnName()}] = {{0}} AND [{periodicCode.GetColumnName()}] = {{1}} AND [{seq.GetColumnName()}] > {{2}} AND [{stateName.GetColumnName()}] = {{3}} ORDER BY [{seq.GetColumnName()}])
UPDATE [CTE]
SET [{userId.GetColumnName()}] = {{5}}, [{templateId.GetColumnName()}] = {{6}}, [{fieldId.GetColumnName()}] = {{7}}, [{recordId.GetColumnName()}] = {{8}}, [{stateName.GetColumnName()}] = {{9}}, [{expiredDateName.GetColumnName()}] = {{10}}, [{updateDateName.GetColumnName()}] = {{11}}
OUTPUT INSERTED.*;";
                CacheCommand(new CacheCommandEventArgs(RawCommand.UpdateSerialSetReuse, sql));
            }
            // parameter[0] to parameter[11] map one to one onto placeholders {0} to {11}, and
            // fewer than twelve values throws IndexOutOfRangeException.
            var dbProviderFactory = _dependencies.GetService<IDbProviderFactory>();
            var paramOwner = dbProviderFactory.CreateParameter();//byte
            paramOwner.Value = parameter[0];

            var paramPeriodicCode = dbProviderFactory.CreateParameter();//byte
            paramPeriodicCode.Value = parameter[1];

            var paramSeq = dbProviderFactory.CreateParameter();
            paramSeq.Value = parameter[2];

            var paramStateCurrent = dbProviderFactory.CreateParameter();//byte
            paramStateCurrent.Value = parameter[3];

            // Fills TOP ({4}), so with zero no row is updated and the output is empty.
            var paramTake = dbProviderFactory.CreateParameter();//int
            paramTake.Value = parameter[4];

            var paramUserId = dbProviderFactory.CreateParameter();//Ulid
            paramUserId.Value = parameter[5];

            var paramTemplateId = dbProviderFactory.CreateParameter();//Ulid
            paramTemplateId.Value = parameter[6];

            var paramFieldId = dbProviderFactory.CreateParameter();//Ulid
            paramFieldId.Value = parameter[7];

            var paramRecordId = dbProviderFactory.CreateParameter();//Ulid
            paramRecordId.Value = parameter[8];

            var paramStateValue = dbProviderFactory.CreateParameter();//byte
            paramStateValue.Value = parameter[9];

            var paramExpiredDateValue = dbProviderFactory.CreateParameter();//DateTime
            paramExpiredDateValue.Value = parameter[10];

            var paramUpateDate = dbProviderFactory.CreateParameter();//DateTime
            paramUpateDate.Value = parameter[11];

            // The array order must stay aligned with the placeholder numbers in the text, because
            // a value's position here matches the placeholder index it fills.
            return _dependencies.GetService<IRawSqlCommandBuilder>().Build(sql, new DbParameter[] { paramOwner, paramPeriodicCode, paramSeq, paramStateCurrent, paramTake, paramUserId, paramTemplateId, paramFieldId, paramRecordId, paramStateValue, paramExpiredDateValue, paramUpateDate });
        }
    }
}
