/*
 * An Entity Framework Core migration for SQL Server whose Up step adds display-related columns to
 * two strategy tables. Integer columns are added as nullable so existing rows are accepted, are
 * back-filled with raw UPDATE statements, and are then altered to NOT NULL, while the string
 * columns stay nullable. Two DataOperations helpers run last against the same migration builder.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
    public partial class Update243 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            //数据表字段操作
            migrationBuilder.AddColumn<int>(
                name: "padding",
                table: "tb_sys_strategy_dataspec",
                type: "int",
                nullable: true);


            // Every existing row gets 0 first, because the NOT NULL alteration that follows would
            // fail on any row still holding null in the new column.
            migrationBuilder.Sql("UPDATE [tb_sys_strategy_dataspec] SET [padding] = 0", false);
            migrationBuilder.Sql("ALTER TABLE [tb_sys_strategy_dataspec] ALTER COLUMN [padding] INT NOT NULL", false);


            // placeholder, prefix and text_style are never back-filled or tightened, so existing
            // rows keep null in them.
            migrationBuilder.AddColumn<string>(
              name: "placeholder",
              table: "tb_sys_strategy_dataspec",
              type: "nvarchar(128)",
              maxLength: 128,
              nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "prefix",
                table: "tb_sys_strategy_dataspec",
                type: "nvarchar(128)",
                maxLength: 128,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "text_style",
                table: "tb_sys_strategy_dataspec",
                type: "nvarchar(2000)",
                maxLength: 2000,
                nullable: true);


            migrationBuilder.AddColumn<string>(
                name: "display",
                table: "tb_sys_strategy_chart_source",
                type: "nvarchar(64)",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "page_size",
                table: "tb_sys_strategy_chart_source",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "speed",
                table: "tb_sys_strategy_chart_source",
                type: "int",
                nullable: true);

            // Back-fills every row with speed 0, page_size 20 and display 'all', but only speed
            // and page_size are then made NOT NULL.
            migrationBuilder.Sql("UPDATE [tb_sys_strategy_chart_source] SET [speed] = 0,[page_size]=20,display='all'", false);
            migrationBuilder.Sql("ALTER TABLE [tb_sys_strategy_chart_source] ALTER COLUMN [speed] INT NOT NULL", false);
            migrationBuilder.Sql("ALTER TABLE [tb_sys_strategy_chart_source] ALTER COLUMN [page_size] INT NOT NULL", false);
            // These helpers run only after all the column changes above, in the same Up call.
            Renvevio.SqlServer.Migrations.DataOperations.UpdateViewOfUser_SqlServer(migrationBuilder);
            Renvevio.SqlServer.Migrations.DataOperations.UpdateViewOfDept_SqlServer(migrationBuilder);
        }
    }
}
