using System.Linq;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Services;
using Zennemex.Renvevio.Sql;
using Xunit;

namespace Renvevio.Tests.Core
{
    public class FormulaSqlTests
    {
        /// <summary>Function names are found only before their parenthesis, the longest one that fits.</summary>
        [Fact]
        public void Function_names_in_formula_text_are_found_whole()
        {
            var translator = new SqlTextRegexTranslator();
            var found = translator.AnalyseFunction("[订单].[日期] > 日期加减([订单].[日期], 1) AND 计数排重 ([订单].[客户]) > 1").Select(translator.GetFunctionMatchInfo);
            Assert.Equal(new[] { ((int)SqlFunctionType.DateOffset, "日期加减"), ((int)SqlFunctionType.CnCountDistinct, "计数排重") }, found);
            Assert.Equal("系统变量.当前日期时间", translator.AnalyseSystemVariable("[订单].[日期] < 系统变量.当前日期时间").Single().Value);
            Assert.Equal(("订单", "日期"), translator.GetDataFieldMatchInfo(translator.AnalyseDataField("this.[订单].[日期] > 1").Single()));
        }

        /// <summary>
        /// A filter formula through the core's parser, resolver and the PostgreSQL translator, with
        /// the services built as the web host builds them. Making the SQL needs the solution's
        /// context but no connection, so the connection here points at no server.
        /// </summary>
        [Fact]
        public void Filter_formula_becomes_PostgreSql_on_the_sheet_columns_with_parameters()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddMemoryCache();
            services.AddHttpContextAccessor();
            services.AddRenvevio();
            services.AddRenvevioPostgre(null);
            using var provider = services.BuildServiceProvider();
            using var scope = provider.CreateScope();
            var project = new RenvevioProject { Key = "formula", Name = "formula", DatabaseType = (int)DatabaseProviderType.PostgreSql };
            project.Control.Connection = "Host=127.0.0.1;Port=1;Database=none;Username=none;Password=none";
            scope.ServiceProvider.GetRequiredService<ICurrentDbConnection>().Inject(project);

            var tree = scope.ServiceProvider.GetRequiredService<ISqlAbstractSyntaxTree>();
            var sheet = new DataSheetEntity
            {
                Id = 3, Name = "订单", TableName = "tb_order", Type = (int)DataSheetType.Master,
                Children = new[]
                {
                    new DataFieldEntity { Id = 31, Name = "金额", Column = "amount" },
                    new DataFieldEntity { Id = 32, Name = "客户", Column = "customer" },
                }.ToList(),
            };
            var context = tree.CreateContext().WithModel(new[] { sheet });

            var filter = tree.Parser.Parse("[订单].[金额] > 100 AND [订单].[客户] = 系统变量.当前用户ID OR [订单].[客户] = 系统变量.当前用户ID",
                (int)ParserRuleType.SearchCondition);
            Assert.Empty(tree.Resolver.Resolve(context.WithAstNode(filter)));
            tree.Translator.Translate(filter, context);

            // The sheet and field names resolve to the table and its columns; the system variable
            // becomes one parameter, bound once.
            var command = context.RelationalCommandBuilder.Build();
            Assert.Equal("tb_order.amount > 100 AND tb_order.customer = @p0 OR tb_order.customer = @p0",
                command.CommandText);
            Assert.Equal(new[] { "p0" }, command.Parameters.Select(p => p.InvariantName));

            // T-SQL functions that PostgreSQL knows under another name are called by that name.
            var functions = tree.Parser.Parse("ISNULL([订单].[金额], 0) > LEN([订单].[客户])", (int)ParserRuleType.SearchCondition);
            var functionContext = tree.CreateContext().WithModel(new[] { sheet });
            Assert.Empty(tree.Resolver.Resolve(functionContext.WithAstNode(functions)));
            tree.Translator.Translate(functions, functionContext);
            Assert.Equal("COALESCE(tb_order.amount, 0) > LENGTH(tb_order.customer)", functionContext.RelationalCommandBuilder.Build().CommandText);

            // The day of the month is PostgreSQL's 'day' date part.
            var calls = scope.ServiceProvider.GetRequiredService<IDbContextProvider>().Context.GetService<IExpressionFunctionCallProvider>();
            var day = calls.GetExpression(SqlExpFunction.DateTimeDay, new[] { calls.SqlExpressionFactory.Fragment("tb_order.date") });
            Assert.Equal("'day'", Assert.IsType<SqlFragmentExpression>(day.Arguments[0]).Sql);
            Assert.Equal(typeof(double), day.Type);
        }
    }
}
