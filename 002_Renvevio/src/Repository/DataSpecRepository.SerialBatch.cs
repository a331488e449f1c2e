/*
 * Allocates a batch of serial numbers for one serial spec and period code, using an active counter
 * log row per owner and period. If no active counter exists, it inserts one covering the whole
 * batch, checks for a concurrent duplicate, and numbers the codes from SeqStart. Otherwise it
 * advances the counter with an optimistic update guarded by UpdateTime and Version. It does this
 * either directly, or after first taking reusable codes from GetSerialListAsync. Codes go into the
 * caller's result list, and in reuse mode each new code also gets a DataSpecSerialSetEntity row
 * saved at the end. SerialBatchState is shared across calls so UpdateSerialSetState runs only once
 * while its flag stays set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Z.EntityFramework.Plus;

namespace Renvevio.Repository
{
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        /// <summary>
        /// A mutable flag holder passed into each call, so a change made by one call is seen by
        /// later calls that share the same instance.
        /// </summary>
        private sealed class SerialBatchState
        {
            public bool UpdateOnce;
        }

        /// <summary>
        /// Returns the first newly claimed sequence number, and appends codes to result. In reuse
        /// mode, result.Count is read to work out how many codes are still needed, so entries
        /// already in the list reduce the amount fetched and generated.
        /// </summary>
        private async Task<int> BulkDataSpecSerialSetEntityAsync(DataSpecSerialEntity entity, string currentCode, int uid, Renvevio.Request.DataSpecSerialRequest request, int immutableNum, int recordId, bool notReuse, DateTime now, DateTime utc, List<string> result, SerialBatchState state)
        {
            var serialSets = new List<DataSpecSerialSetEntity>(immutableNum);
            int seqEnd = 0;
            int lastSeq = 0;
            // Stays an unexecuted query, reused for the lookup, the duplicate count and the delete
            // below, each time filtered on Owner and PeriodicCode.
            var logs = EntityQuery<DataSpecSerialLogEntity>(false).Where(e => e.Owner == entity.Id && e.PeriodicCode == currentCode);
            // Only rows with State true count as active counters, and the newest by CreateDate is
            // used.
            DataSpecSerialLogEntity latest = await logs.OrderByDescending(e => e.CreateDate).FirstOrDefaultAsync(e => e.State);
            if (latest == null)
            {
                // CurrentNo is the last number of this batch. For example, SeqStart 1 and
                // immutableNum 5 give CurrentNo 5, so the next batch starts at 6. Version starts
                // at int.MinValue, leaving the full int range for increments.
                latest = new DataSpecSerialLogEntity
                {
                    Owner = entity.Id,
                    CurrentNo = entity.SeqStart + immutableNum - 1,
                    PeriodicCode = currentCode,
                    CreateDate = now,
                    UpdateTime = utc,
                    Version = int.MinValue,
                    State = true,
                };
                await CurrentContext.Set<DataSpecSerialLogEntity>().AddAsync(latest);
                // Saving here assigns the row its Id and makes it visible to the duplicate count
                // that follows.
                await CurrentContext.SaveChangesAsync();
                // Another request may have inserted a counter for the same owner and period at the
                // same time. If more than one active row now exists, this request removes its own row and
                // fails, so that only one counter survives.
                if (await logs.CountAsync(e => e.State) > 1)
                {
                    await logs.Where(e => e.Id == latest.Id).DeleteAsync();
                    throw new Exception("Create serial counter concurrent conflict");
                }
                _logger.LogInformation($"Create new SerialLog entity, id {latest.Id} owner {latest.Owner} currentNo {latest.CurrentNo} periodicCode {latest.PeriodicCode}  CreateDate {latest.CreateDate}");

                // The first batch always starts at SeqStart, and each Seq is seqEnd + i.
                seqEnd = entity.SeqStart;
                for (int i = 0; i < immutableNum; ++i)
                {
                    var code = GetSerialCode(entity, entity.SeqStart + i, now);
                    result.Add(code);
                    // Without reuse only codes are returned and no set rows are stored. With
                    // reuse, RecordId is the same for all rows when RecordNum is 0, and otherwise
                    // runs recordId, recordId + 1, and so on.
                    if (!notReuse)
                    {
                        serialSets.Add(new DataSpecSerialSetEntity
                        {
                            Owner = entity.Id,
                            SerialCode = code,
                            PeriodicCode = currentCode,
                            Seq = seqEnd + i,
                            State = request.State,
                            CreateDate = utc,
                            ExpiredDate = utc.AddHours(12),
                            UpateDate = utc,
                            RecordId = request.RecordNum == 0 ? recordId : recordId + i,
                            TemplateId = request.TemplateId,
                            FieldId = request.FieldId,
                            ReuseType = entity.ReuseType,
                            UserId = uid,
                            Version = int.MinValue,
                        });
                    }
                }
                _logger.LogInformation($"Generate SerialNumber with key {entity.Id} from {seqEnd} to {seqEnd + immutableNum - 1} result {string.Join(',', result)}");
            }
            else
            {
                var query = CurrentContext.Set<DataSpecSerialLogEntity>().Where(e => e.Id == latest.Id);
                if (notReuse)
                {
                    int step = immutableNum;
                    // The update matches only if UpdateTime and Version are unchanged since latest
                    // was read. If another request moved the counter first, zero rows match and
                    // the check below throws.
                    var target = query.Where(e => e.UpdateTime == latest.UpdateTime && e.Version == latest.Version);
                    // Runs as a direct database update that adds the batch size to CurrentNo and
                    // increments Version.
                    var updateRet = await target.UpdateAsync(e => new DataSpecSerialLogEntity { UpdateTime = utc, Version = e.Version + 1, CurrentNo = e.CurrentNo + step });
                    if (updateRet != 1)
                    {
                        throw new Exception($"Update serial counter concurrent conflict, id={latest.Id} num={updateRet}");
                    }
                    // latest still holds the values read before the update. For example, CurrentNo
                    // 10 and immutableNum 3 claim 11 to 13.
                    seqEnd = latest.CurrentNo + 1;
                    _logger.LogInformation($"Move entity {latest.Owner} number with key {latest.Id} from {seqEnd} to {seqEnd + immutableNum - 1}");
                    for (int i = 0; i < immutableNum; ++i)
                    {
                        result.Add(GetSerialCode(entity, seqEnd + i, now));
                    }
                    _logger.LogInformation($"Generate SerialNumber with key {entity.Id} from {seqEnd} to {seqEnd + immutableNum - 1} result {string.Join(',', result)}");
                }
                else
                {
                    // The set-state update runs only on the first reuse-mode call that shares this
                    // state object.
                    if (!state.UpdateOnce)
                    {
                        await UpdateSerialSetState(entity, request);
                        state.UpdateOnce = true;
                    }
                    // Mutates the request so GetSerialListAsync fetches just the codes still
                    // missing.
                    request.Num = immutableNum - result.Count;
                    var d = await GetSerialListAsync(entity, currentCode, uid, request);
                    if (d != null && d.Any())
                    {
                        result.AddRange(d.Select(e => e.SerialCode));
                        _logger.LogInformation("ReuseSerialNumber\tReuse SerialNumber " + string.Join(',', result));
                    }
                    // If the reused codes cover the whole batch, newNum is zero, the counter is
                    // left unchanged, and updateRet stays 1 so no conflict is raised.
                    int newNum = immutableNum - result.Count;
                    int updateRet = 1;
                    if (newNum > 0)
                    {
                        var target = query.Where(e => e.UpdateTime == latest.UpdateTime && e.Version == latest.Version);
                        updateRet = await target.UpdateAsync(e => new DataSpecSerialLogEntity { UpdateTime = utc, Version = e.Version + 1, CurrentNo = e.CurrentNo + newNum });
                    }
                    if (updateRet != 1)
                    {
                        throw new Exception($"Update serial counter concurrent conflict, id={latest.Id} num={updateRet}");
                    }
                    seqEnd = latest.CurrentNo + 1;
                    // When nothing new is generated, lastSeq equals seqEnd.
                    lastSeq = seqEnd;
                    if (newNum > 0)
                    {
                        _logger.LogInformation($"Move entity {latest.Owner} number with key {latest.Id} from {seqEnd} to {seqEnd + newNum - 1}");
                        // Offsets RecordId past the codes already in result. For example, recordId
                        // 100 with 2 codes present gives 102 and 103 to the new rows.
                        int reused = result.Count;
                        for (int i = 0; i < newNum; ++i)
                        {
                            var code = GetSerialCode(entity, seqEnd + i, now);
                            result.Add(code);
                            serialSets.Add(new DataSpecSerialSetEntity
                            {
                                Owner = entity.Id,
                                SerialCode = code,
                                PeriodicCode = currentCode,
                                Seq = seqEnd + i,
                                State = request.State,
                                CreateDate = utc,
                                ExpiredDate = utc.AddHours(12),
                                UpateDate = utc,
                                RecordId = request.RecordNum == 0 ? recordId : recordId + reused + i,
                                TemplateId = request.TemplateId,
                                FieldId = request.FieldId,
                                ReuseType = entity.ReuseType,
                                UserId = uid,
                                Version = int.MinValue,
                            });
                        }
                        lastSeq = seqEnd + newNum - 1;
                    }
                    _logger.LogInformation($"Generate SerialNumber with key {entity.Id} from {seqEnd} to {lastSeq} result {string.Join(',', result)}");
                }
                query = null;
            }
            if (serialSets != null && serialSets.Any())
            {
                CurrentContext.AddRange(serialSets);
            }
            // Persists any added set rows in one call. It runs even when nothing new was added.
            await CurrentContext.SaveChangesAsync();
            return seqEnd;
        }
    }
}
