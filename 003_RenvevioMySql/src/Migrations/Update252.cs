using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
namespace Renvevio.MySql.Migrations
{
    [DbContext(typeof(MySqlDbContext))]
    [Migration("20200828090826_Update252")]
    public partial class Update252 : Migration{
        /// <summary>
        /// Adds an is_match flag to formula-update rows, and blob and text columns for query/exec
        /// data to both hyperlink and connect templates. Both template tables receive the same six
        /// columns, so a change to one set should be mirrored in the other.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // TB_SYS_UPDATE_FORMULA_FIELD	IS_MATCH	BIT	N	N				--수식업데이트 구문 일치
            migrationBuilder.AddColumn<UInt64>(name: "is_match", table: "tb_sys_update_formula_field", type: "bit", nullable: true);
            // The column is created nullable first so existing rows can be filled before the
            // constraint applies. Every existing row gets 0, which leaves no NULLs for the next
            // statement to reject.
            migrationBuilder.Sql("UPDATE tb_sys_update_formula_field SET is_match = 0;");
            // Runs only after the backfill, because tightening to NOT NULL on a table that still
            // holds NULLs would fail. Swapping these two statements, or dropping the UPDATE,
            // breaks the migration on any non-empty table.
            migrationBuilder.Sql("ALTER TABLE tb_sys_update_formula_field MODIFY COLUMN is_match BIT NOT NULL;");
            //tb_sys_template_hyperlink : AST_QUERY BLOB N 바이너리
            migrationBuilder.AddColumn<Byte[]>(name: "ast_query", table: "tb_sys_template_hyperlink", type: "blob", maxLength: 8000, nullable: true);
            //tb_sys_template_hyperlink : AST_EXEC BLOB N 바이너리
            migrationBuilder.AddColumn<Byte[]>(name: "ast_exec", table: "tb_sys_template_hyperlink", type: "blob", maxLength: 8000, nullable: true);
            //tb_sys_template_hyperlink : EXEC_EXPRESSION TEXT N 실행수식
            migrationBuilder.AddColumn<string>(name: "exec_expression", table: "tb_sys_template_hyperlink", type: "text", maxLength: 4000, nullable: true);
            //tb_sys_template_hyperlink : EXEC_FILTER TEXT N 실행필터
            migrationBuilder.AddColumn<string>(name: "exec_filter", table: "tb_sys_template_hyperlink", type: "text", maxLength: 4000, nullable: true);
            //tb_sys_template_hyperlink : EXEC_PARAM TEXT N				--실행사용자파라메터
            migrationBuilder.AddColumn<string>(name: "exec_param", table: "tb_sys_template_hyperlink", type: "text", maxLength: 1000, nullable: true);
            //tb_sys_template_hyperlink : EXEC_REF_FIELD TEXT N			--실행참조필드
            migrationBuilder.AddColumn<string>(name: "exec_ref_field", table: "tb_sys_template_hyperlink", type: "text", maxLength: 1000, nullable: true);

            //tb_sys_template_connect : AST_QUERY BLOB N 바이너리
            migrationBuilder.AddColumn<Byte[]>(name: "ast_query", table: "tb_sys_template_connect", type: "blob", maxLength: 8000, nullable: true);
            //tb_sys_template_connect : AST_EXEC BLOB N 바이너리
            migrationBuilder.AddColumn<Byte[]>(name: "ast_exec", table: "tb_sys_template_connect", type: "blob", maxLength: 8000, nullable: true);
            //tb_sys_template_connect : EXEC_EXPRESSION TEXT N 실행수식
            migrationBuilder.AddColumn<string>(name: "exec_expression", table: "tb_sys_template_connect", type: "text", maxLength: 4000, nullable: true);
            //tb_sys_template_connect : EXEC_FILTER TEXT N 실행필터
            migrationBuilder.AddColumn<string>(name: "exec_filter", table: "tb_sys_template_connect", type: "text", maxLength: 4000, nullable: true);
            //tb_sys_template_connect : EXEC_PARAM TEXT N				--실행사용자파라메터
            migrationBuilder.AddColumn<string>(name: "exec_param", table: "tb_sys_template_connect", type: "text", maxLength: 1000, nullable: true);
            //tb_sys_template_connect : EXEC_REF_FIELD TEXT N			--실행참조필드
            migrationBuilder.AddColumn<string>(name: "exec_ref_field", table: "tb_sys_template_connect", type: "text", maxLength: 1000, nullable: true);
        }
    }
}
