/*
 * An EF Core migration that renumbers seq for tb_sys_update_formula rows per owner_id, skipping
 * rows whose is_message is 1.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Renvevio.SqlServer;

namespace Renvevio.Migrations
{
	[DbContext(typeof(SqlServerDbContext))]
	[Migration("20191008092522_Update221")]
	public partial class Update221 : Migration
	{
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			migrationBuilder.EnsureSchema("dbo");
			// Within each owner, rows with higher formula_type come first, and then lower seq, so
			// ranks 1, 2, 3 become seq 0, 1, 2. RANK gives tied rows the same value. Rows with
			// NULL is_message also fail the filter.
			migrationBuilder.Sql("update tb_sys_update_formula set tb_sys_update_formula.seq = e.row - 1\r\nfrom (SELECT [id],[owner_id], RANK() OVER (partition by owner_id order by formula_type desc, seq asc) as [row] from tb_sys_update_formula where is_message <> 1) as e\r\nwhere tb_sys_update_formula.id = e.id");
		}
	}
}
