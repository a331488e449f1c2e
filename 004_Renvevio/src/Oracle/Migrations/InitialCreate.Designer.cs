using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;


namespace Renvevio.Oracle.Migrations
{
    [DbContext(typeof(OracleDbContext))]
    [Migration("20200820053348_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        #region Methods

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasDefaultSchema("WFFINE")
                .HasAnnotation("Relational:MaxIdentifierLength", 128)
                .HasAnnotation("ProductVersion", "3.1.7")
                .HasAnnotation("Relational:DatabaseSchema", "WFFINE")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            modelBuilder.Entity("QRTZ_JOB_DETAILS", b =>
                {
                    b.Property<string>("SCHED_NAME").HasColumnType("NVARCHAR2(120)");

                    b.Property<string>("JOB_NAME").HasColumnType("NVARCHAR2(80)");

                    b.Property<string>("JOB_GROUP").IsRequired().HasColumnType("NVARCHAR2(80)");

                    b.Property<string>("DESCRIPTION").HasColumnType("NVARCHAR2(120)");

                    b.Property<string>("JOB_CLASS_NAME").IsRequired().HasColumnType("NVARCHAR2(128)");

                    b.Property<string>("IS_DURABLE").IsRequired().HasColumnType("NVARCHAR2(1)");

                    b.Property<string>("IS_NONCONCURRENT").IsRequired().HasColumnType("NVARCHAR2(1)");

                    b.Property<string>("IS_UPDATE_DATA").IsRequired().HasColumnType("NVARCHAR2(1)");

                    b.Property<string>("REQUESTS_RECOVERY").IsRequired().HasColumnType("NVARCHAR2(1)");

                    b.Property<byte[]>("JOB_DATA").HasColumnType("RAW(2000)");

                    b.HasKey("SCHED_NAME", "JOB_NAME", "JOB_GROUP");

                    b.ToTable("QRTZ_JOB_DETAILS");
                });

            modelBuilder.Entity("QRTZ_CRON_TRIGGERS", b =>
                {
                    b.HasOne("QRTZ_JOB_DETAILS", null)
                        .WithMany()
                        .HasForeignKey("SCHED_NAME", "JOB_NAME", "JOB_GROUP")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("QRTZ_FIRED_TRIGGERS", b =>
                {
                    b.HasKey("SCHED_NAME", "ENTRY_ID");

                    b.ToTable("QRTZ_FIRED_TRIGGERS");
                });
        }

        #endregion
    }
}
