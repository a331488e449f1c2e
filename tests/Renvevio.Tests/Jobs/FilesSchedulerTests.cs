/*
 * Tests of the solution's Quartz scheduler whose job store lies in the tb_sys_qrtz_* tables,
 * checked through the API and those tables. The first test takes cron jobs through creation,
 * Quartz scheduling of the active ones only, a manual run with its log, editing, reordering,
 * pausing and deletion. It then runs a job whose two steps change a sheet built by FormulasTests.
 * The second test seeds a backup setting, a one-time job and a pending message, then starts
 * BackgroundSchedulerService and waits for the jobs it schedules to act on that data. WaitAsync
 * gives each asynchronous effect up to about 20 seconds.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Tests.Web;
using WebApplication.Services;
using Xunit;

namespace Renvevio.Tests.Jobs
{
    /// <summary>
    /// Scheduled jobs in the solution's Quartz scheduler (its job store is the solution's database)
    /// and the jobs BackgroundSchedulerService starts for each active solution.
    /// </summary>
    [Collection(nameof(SolutionHost))]
    public class FilesSchedulerTests
    {
        private readonly SolutionHost _host;

        public FilesSchedulerTests(SolutionHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Reads once, then up to 100 more times at 200 ms intervals until done holds; it returns
        /// the last value even when done never held, so the caller's assert shows it. If the third
        /// read is done, there are two delays.
        /// </summary>
        private async Task<T> WaitAsync<T>(Func<T> read, Func<T, bool> done)
        {
            var value = read();
            for (var i = 0; i < 100 && !done(value); i++)
            {
                await Task.Delay(200);
                value = read();
            }
            return value;
        }

        [Fact]
        public async Task CronJobIsScheduledRunLoggedPausedAndRemoved()
        {
            // Body for a cron job with one cron trigger starting in the past and one step pointing
            // at the write formula with id target.
            object Job(string name, bool state, string cron, int target) => new
            {
                name, state, type = 1,
                triggers = new[] { new { type = 1, startTime = "2020-01-01T00:00:00", cronExpression = cron } },
                nodes = new[] { new { name = name + " step", type = 0, state = true, seq = 0, targetId = target } }
            };
            // Active, so saving it schedules its trigger.
            var job = await _host.CallAsync(HttpMethod.Post, "api/v1/cronjobs", Job("Files nightly", true, "0 0 3 * * ?", 990001), expect: 201);
            // Inactive, so it gets no Quartz trigger.
            var other = await _host.CallAsync(HttpMethod.Post, "api/v1/cronjobs", Job("Files weekly", false, "0 0 4 ? * MON", 990002), expect: 201);
            // A repeated name is a conflict, and an empty name below is a bad request.
            await _host.CallAsync(HttpMethod.Post, "api/v1/cronjobs", Job("Files nightly", false, "0 0 3 * * ?", 0), expect: 409);
            await _host.CallAsync(HttpMethod.Post, "api/v1/cronjobs", Job("", false, "0 0 3 * * ?", 0), expect: 400);
            int id = job.Value<int>("id"), trigger = job["triggers"][0].Value<int>("id");
            Assert.Contains(await _host.CallAsync(HttpMethod.Get, "api/v1/cronjobs"), e => e.Value<string>("name") == "Files weekly");
            // The Quartz trigger is named by the job's trigger id in the CronJobHeadJob group and
            // carries the cron expression.
            Assert.Equal("0 0 3 * * ?", _host.Scalar("SELECT c.cron_expression FROM tb_sys_qrtz_triggers t JOIN tb_sys_qrtz_cron_triggers c USING (sched_name, trigger_name, trigger_group) WHERE t.trigger_name = @p0 AND t.trigger_group = 'CronJobHeadJob'", trigger.ToString()));
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_qrtz_triggers WHERE trigger_name = @p0", other["triggers"][0].Value<int>("id").ToString()));

            // Run now: the head job logs the start and queues the step, whose formula is missing.
            await _host.CallAsync(HttpMethod.Post, $"api/v1/cronjobs/{id}/invoke");
            // The log is read through the API; .Result blocks because WaitAsync takes a
            // synchronous reader.
            var log = await WaitAsync(() => _host.CallAsync(HttpMethod.Get, $"api/v1/cronjobs/{id}/log").Result, l => l.Count() >= 2);
            Assert.Equal(2, log.Count());
            // The job's last execution state is the description of log entry 0.
            Assert.Equal(log[0].Value<string>("description"), _host.Scalar("SELECT last_execution_state FROM tb_sys_cronjob WHERE id = @p0", id));
            // No write formula 990001 exists, so the step's run records this error.
            Assert.Contains(_host.Errors, e => e.Contains("write formula 990001 of cron job node"));

            var edited = await _host.CallAsync(HttpMethod.Get, $"api/v1/cronjobs/{id}");
            edited["name"] = "Files nightly 2";
            edited["triggers"][0]["cronExpression"] = "0 30 2 * * ?";
            await _host.CallAsync(HttpMethod.Put, $"api/v1/cronjobs/{id}", edited);
            Assert.Equal("Files nightly 2", _host.Scalar("SELECT name FROM tb_sys_cronjob WHERE id = @p0", id));
            // The edited cron expression replaces the one on the same Quartz trigger.
            Assert.Equal("0 30 2 * * ?", _host.Scalar("SELECT cron_expression FROM tb_sys_qrtz_cron_triggers WHERE trigger_name = @p0", trigger.ToString()));

            await _host.CallAsync(HttpMethod.Put, $"api/v1/cronjobs/{id}/seq", new { seq = 5 });
            // After seq 5 the job comes after the weekly job.
            Assert.True((int)_host.Scalar("SELECT seq FROM tb_sys_cronjob WHERE id = @p0", id) > (int)_host.Scalar("SELECT seq FROM tb_sys_cronjob WHERE id = @p0", other.Value<int>("id")));
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/cronjobs/{id}/log", new { });
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_cronjob_log WHERE owner_id = @p0", id));

            // state=0 removes the job's Quartz job and marks it inactive.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/cronjobs/{id}/state?state=0");
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_qrtz_job_details WHERE job_name = @p0 AND job_group = 'CronJobHeadJob'", trigger.ToString()));
            Assert.Equal(false, _host.Scalar("SELECT is_active FROM tb_sys_cronjob WHERE id = @p0", id));
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/cronjobs/{id}", expect: 204);
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_cronjob_node WHERE owner_id = @p0", id));
            // After deletion the log of the job is not found.
            await _host.CallAsync(HttpMethod.Get, $"api/v1/cronjobs/{id}/log", expect: 404);

            // Two steps run two write formulas, the second of the scheduled (CronJob) type: each doubles its row.
            var s = await FormulasTests.MakeSheetAsync(_host, "c", ("a", 10m), ("b", 20m));
            // Creates a write formula on sheet s whose condition selects the row whose value in
            // the field given to s.Field equals name.
            async Task<int> FormulaAsync(string name, WriteFormulaType type) => (await _host.CallAsync(HttpMethod.Post, "api/v1/writeformulas",
                FormulasTests.Formula(s, name, s.Field("名称") + $" = '{name}'", type), expect: 201)).Value<int>("id");
            // A random suffix keeps the name unique across runs, since a repeated name is refused;
            // state false keeps it off the schedule, so only the manual invoke runs it.
            var steps = await _host.CallAsync(HttpMethod.Post, "api/v1/cronjobs", new
            {
                name = "Files steps " + Guid.NewGuid().ToString("N").Substring(0, 6), state = false, type = 1,
                triggers = new[] { new { type = 1, startTime = "2020-01-01T00:00:00", cronExpression = "0 0 5 * * ?" } },
                nodes = new[]
                {
                    new { name = "a", type = 0, state = true, seq = 0, targetId = await FormulaAsync("a", WriteFormulaType.Update) },
                    new { name = "b", type = 0, state = true, seq = 1, targetId = await FormulaAsync("b", WriteFormulaType.CronJob) },
                }
            }, expect: 201);
            await _host.CallAsync(HttpMethod.Post, $"api/v1/cronjobs/{steps.Value<int>("id")}/invoke");
            // Waits for four log entries from the run of the two steps.
            Assert.Equal(4, (await WaitAsync(() => _host.CallAsync(HttpMethod.Get, $"api/v1/cronjobs/{steps.Value<int>("id")}/log").Result, l => l.Count() >= 4)).Count());
            // Rows a and b start at 10 and 20; both steps ran, giving 20 and 40.
            Assert.Equal("a=20,b=40", _host.Scalar($"SELECT string_agg(\"F_NAME\" || '=' || \"F_AMOUNT\", ',' ORDER BY \"F_NAME\") FROM \"{s.Table}\""));
        }

        [Fact]
        public async Task BackgroundSchedulerStartsTheSolutionsJobsAndBackUpIsRefusedOnPostgreSql()
        {
            // Backup log rows already present, so the later check counts only the new one.
            var before = (long)_host.Scalar("SELECT count(*) FROM tb_sys_log WHERE ref_type = 20000");
            // Five seconds ahead in local time, written without an offset, as the setting's
            // StartTime.
            var start = DateTime.Now.AddSeconds(5).ToString("yyyy-MM-ddTHH:mm:ss");
            // Upserts setting 20000 so the test runs whether or not the setting already exists.
            _host.Scalar("INSERT INTO tb_sys_setting (id, value) VALUES (20000, @p0) ON CONFLICT (id) DO UPDATE SET value = excluded.value",
                $"{{\"Path\":\"/tmp\",\"State\":true,\"StartTime\":\"{start}\",\"Interval\":24,\"KeepTime\":7}}");
            // A one-time task starting later, and a pending message to a receiver whose only claim is
            // no message channel (an LDAP id).
            var once = await _host.CallAsync(HttpMethod.Post, "api/v1/cronjobs", new
            {
                name = "Files once " + Guid.NewGuid().ToString("N").Substring(0, 6), state = true, type = 0,
                triggers = new[] { new { type = 1, startTime = DateTime.Now.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ss"), cronExpression = "0 0 3 * * ?" } },
                nodes = new[] { new { name = "once step", type = 0, state = true, seq = 0, targetId = 990003 } }
            }, expect: 201);
            // Saving it already schedules its later trigger.
            Assert.Equal(1L, _host.Scalar("SELECT count(*) FROM tb_sys_qrtz_triggers WHERE trigger_name = @p0 AND trigger_group = 'CronJobHeadJob'", once["triggers"][0].Value<int>("id").ToString()));
            var message = Guid.NewGuid().ToString();
            // The receiver's only claim is an LDAP id, so no channel can carry the message.
            _host.Scalar("INSERT INTO tb_sys_identity_user_claim (id, user_id, claim_type, claim_value) VALUES (990101, 990101, 'ldap_id', 'files-ldap')");
            _host.Scalar("INSERT INTO tb_sys_message (id, sender, receiver, type, status, send_time, template_id, record_id, content, send_flag) VALUES (@p0, 0, 990101, 0, 0, now(), 0, 0, 'files', 0)", message);

            // The service starts the schedulers of the solutions active at its start; this one
            // became active behind the licence afterwards, so a second instance is run for it.
            var service = ActivatorUtilities.CreateInstance<BackgroundSchedulerService>(_host.Services);
            await service.StartAsync(CancellationToken.None);
            // ExecuteTask is the running ExecuteAsync of the background service; awaiting it waits
            // until its start-up work has finished.
            await service.ExecuteTask;

            var groups = (string)_host.Scalar("SELECT string_agg(DISTINCT job_group, ',') FROM tb_sys_qrtz_job_details");
            Assert.Contains("CleanSerialLogJob", groups);
            Assert.Contains("SendMessageJob", groups);
            // prev_fire_time above 0 shows the cleaning trigger has fired at least once.
            var cleaned = await WaitAsync(() => _host.Scalar("SELECT prev_fire_time FROM tb_sys_qrtz_triggers WHERE trigger_group = 'CleanSerialLogJob'"), v => v is long t && t > 0);
            Assert.True(cleaned is long && (long)cleaned > 0);
            Assert.DoesNotContain(_host.Errors, e => e.Contains("clean serial log", StringComparison.OrdinalIgnoreCase));
            // CronJobCreateJob schedules the one-time task's later trigger; SendMessageJob completes
            // the message that no channel can reach.
            Assert.Equal(1L, await WaitAsync(() => _host.Scalar("SELECT count(*) FROM tb_sys_qrtz_triggers WHERE trigger_name = @p0 AND trigger_group = 'CronJobHeadJob'", once["triggers"][0].Value<int>("id").ToString()), v => (long)v == 1));
            // send_flag 7 marks the message as completed.
            Assert.Equal(7, await WaitAsync(() => _host.Scalar("SELECT send_flag FROM tb_sys_message WHERE id = @p0", message), v => (int)v == 7));

            // BackUpCreateJob schedules BackUpJob from setting 20000; the backup itself is SQL
            // Server's BACKUP DATABASE, so on PostgreSQL it is refused and the refusal is logged.
            var logged = await WaitAsync(() => _host.Scalar("SELECT count(*) FROM tb_sys_log WHERE ref_type = 20000"), v => (long)v > before);
            // Exactly one new log row records the refused backup.
            Assert.Equal(before + 1, logged);
            Assert.Contains(_host.Errors, e => e.Contains("Backup is not supported for database type"));
        }
    }
}
