using Zennemex.Renvevio.Oracle;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Oracle.EntityFrameworkCore.Metadata;

namespace Renvevio.Oracle.Migrations
{
    [DbContext(typeof(OracleDbContext))]
    [Migration("20200820053348_InitialCreate")]
    partial class InitialCreate
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("Oracle:Sequence:STS_SERVICE_SEQ", "'STS_SERVICE_SEQ', '', '1', '32767', '', 'NOCACHE', 'NOORDER', 'NOCYCLE'")
                .HasAnnotation("Oracle:Sequence:TB_CMU_TEMPLATE_LIB_SEQ", "'TB_CMU_TEMPLATE_LIB_SEQ', '', '1', '32767', '', 'NOCACHE', 'NOORDER', 'NOCYCLE'")
                .HasAnnotation("Oracle:ValueGenerationStrategy", OracleValueGenerationStrategy.None);
#pragma warning restore 612, 618
        }
    }
}
