using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Tests.Web;
using Xunit;
using Xunit.Abstractions;

namespace Renvevio.Tests.Jobs
{
    [Collection(nameof(SolutionHost))]
    public class FormulasTests
    {
        private readonly SolutionHost _host;
        private readonly ITestOutputHelper _out;
        public FormulasTests(SolutionHost host, ITestOutputHelper output) { _host = host; _out = output; }

        /// <summary>A template with a master sheet of two fields (名称 text, 金额 numeric), its table and records.</summary>
        internal sealed class Sheet
        {
            public int TemplateId, SheetId;
            public string Table, NameColumn, AmountColumn, Name;
            public int NameFieldId, AmountFieldId;
        }

        /// <summary>Adds the fields after the master sheet the program's builder makes.</summary>
        private sealed class FieldsBuilder : ITemplateBuilder
        {
            private readonly ITemplateBuilder _inner;
            private readonly DataFieldEntity[] _fields;
            public FieldsBuilder(ITemplateBuilder inner, DataFieldEntity[] fields) { _inner = inner; _fields = fields; }
            public INameGeneratorFactory NameGeneratorFactory => _inner.NameGeneratorFactory;
            public void BuildMaster(TemplateEntity entity) { _inner.BuildMaster(entity); foreach (var f in _fields) entity.Children[0].Children.Add(f); }
            public void BuildSheet(DataSheetEntity entity) => _inner.BuildSheet(entity);
        }

        internal static async Task<Sheet> MakeSheetAsync(SolutionHost host, string name, params (string name, decimal amount)[] records)
        {
            using var scope = host.Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
            var sp = scope.ServiceProvider;
            sp.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
            var repository = sp.GetRequiredService<ITemplateRepository>();
            var template = new TemplateEntity { Name = name, Owner = -1, CreateUser = host.AdminId, CreateDate = DateTime.Now };
            var fields = new[]
            {
                new DataFieldEntity { Name = "名称", Column = "F_NAME", BaseType = (int)DataFieldType.Text, DbType = (int)System.Data.DbType.String, FieldLength = 50 },
                new DataFieldEntity { Name = "金额", Column = "F_AMOUNT", BaseType = (int)DataFieldType.Numeric, DbType = (int)System.Data.DbType.Decimal, FieldLength = 18, Scale = 2 },
            };
            await repository.AddTemplate(template, new FieldsBuilder(sp.GetRequiredService<ITemplateBuilder>(), fields));
            var sheet = template.Children.Single();
            await repository.UpdateTemplateTable(sheet);
            Assert.True(await repository.SaveAsync() > 0);
            var result = new Sheet { TemplateId = template.Id, SheetId = sheet.Id, Table = sheet.TableName, NameColumn = "F_NAME", AmountColumn = "F_AMOUNT", Name = sheet.Name, NameFieldId = fields[0].Id, AmountFieldId = fields[1].Id };
            var rid = 0;
            foreach (var (n, a) in records)
            {
                host.Scalar($"INSERT INTO \"{result.Table}\" (\"RID\", \"F_NAME\", \"F_AMOUNT\", \"FILLUSERID\", \"FILLDATE\") VALUES (@p0, @p1, @p2, @p3, now())", ++rid, n, a, host.AdminId);
            }
            // the designer's lock on the template, as the designer takes it before editing
            Assert.True((await host.SendAsync(HttpMethod.Post, "api/v1/credentials", new { Type = "Template", Target = template.Id })).IsSuccessStatusCode);
            return result;
        }

        private void Dump() { foreach (var e in _host.Errors) _out.WriteLine(e.Substring(0, Math.Min(3000, e.Length))); }

        [Fact]
        public async Task ProbeWrite()
        {
            var sheet = await MakeSheetAsync(_host, "w" + Guid.NewGuid().ToString("N").Substring(0, 6), ("a", 10m), ("b", 20m));
            var body = new
            {
                Owner = sheet.TemplateId, Type = 1, Name = "double a", WriteType = 1, ApplyTime = 0x100, TargetId = sheet.SheetId, State = true,
                RawFilter = $"[{sheet.Name}].[名称] = 'a'",
                Columns = new[] { new { FieldId = sheet.AmountFieldId, RawExpression = $"[{sheet.Name}].[金额] * 2" } },
                Sources = new[] { new { TableId = sheet.SheetId, TableName = sheet.Table, NativeName = sheet.Name } }, Relations = new object[0],
            };
            var r = await _host.SendAsync(HttpMethod.Post, "api/v1/writeformulas", body);
            _out.WriteLine($"{(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");
            Dump();
        }

        [Fact]
        public async Task Probe()
        {
            var sheet = await MakeSheetAsync(_host, "probe" + Guid.NewGuid().ToString("N").Substring(0, 6), ("a", 10m), ("b", 20m));
            _out.WriteLine($"{sheet.TemplateId} {sheet.SheetId} {sheet.Table}");
            _out.WriteLine(_host.Scalar($"SELECT string_agg(column_name, ',') FROM information_schema.columns WHERE table_name = @p0", sheet.Table)?.ToString());
            foreach (var route in new[] { "api/v1/functions", "api/v1/functions/1", $"api/v1/writeformulas?owner={sheet.TemplateId}&timing=255", $"api/v1/informations?owner={sheet.TemplateId}&timing=255", "api/v1/views", "api/v1/viewcombines", "api/v1/strategys", "api/v1/strategycategorys" })
            {
                var r = await _host.SendAsync(HttpMethod.Get, route);
                var body = await r.Content.ReadAsStringAsync();
                _out.WriteLine($"{route} -> {(int)r.StatusCode} {body.Substring(0, Math.Min(400, body.Length))}");
            }
            foreach (var e in _host.Errors) _out.WriteLine(e.Substring(0, Math.Min(1500, e.Length)));
        }
    }
}
