/*
 * Creates, when the migration is applied, the table that stores template field specifications for
 * the PostgreSQL initialize context, with spec metadata columns, creator and editor audit columns,
 * a status integer and three reserved strings.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Postgre.Initialize
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Renvevio.Postgre.Initialize.PostgreInitializeContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20210313023705_init")]
    public partial class init : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// EF Core calls Up when applying this migration; the builder records the operations, and
        /// the provider turns them into SQL.
        /// </summary>
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Columns marked nullable false, including the bool flags, both timestamps and status,
            // must get a value on every insert.
            migrationBuilder.CreateTable(name: "tb_sys_template_field_spec", columns: table => new 
            {
                id = table.Column<string>(nullable: false), 
                spec_id = table.Column<string>(nullable: false), 
                spec_type = table.Column<string>(nullable: false), 
                spec_attribute = table.Column<string>(nullable: true), 
                spec_default = table.Column<string>(nullable: true), 
                spec_disabled = table.Column<bool>(nullable: false), 
                spec_input_type = table.Column<string>(nullable: true), 
                spec_part = table.Column<string>(nullable: true), 
                spec_regex = table.Column<string>(nullable: true), 
                spec_ref_id = table.Column<string>(nullable: true), 
                spec_required = table.Column<bool>(nullable: false), 
                spec_title = table.Column<string>(nullable: true), 
                creator = table.Column<string>(nullable: true), 
                created = table.Column<System.DateTime>(nullable: false), 
                editor = table.Column<string>(nullable: true), 
                edited = table.Column<System.DateTime>(nullable: false), 
                status = table.Column<int>(nullable: false), 
                reserved1 = table.Column<string>(nullable: true), 
                reserved2 = table.Column<string>(nullable: true), 
                reserved3 = table.Column<string>(nullable: true)
            }, constraints: table =>
            {
                // The composite key makes a row unique by id, spec_id and spec_type together, so
                // one id may repeat under a different spec_id or spec_type.
                table.PrimaryKey("PK_tb_sys_template_field_spec", x => new { x.id, x.spec_id, x.spec_type });
            });

        }
    }
}
