/*
 * Sets up a relational database in two ways: by recording table-creation and seed-insert
 * operations on an EF Core MigrationBuilder, and by seeding entity data through a DbContext.
 * Init(MigrationBuilder) records every CreateTable before any InsertData, so when the operations
 * run in order the tables exist before rows go in. Init(IServiceProvider, DbContext) fills
 * entities in a fixed order with two SaveChanges calls. TryScriptInit collects database-function
 * operations on a fresh builder, turns them into SQL with the provider's generator and runs them
 * on the context's connection, logging instead of throwing on failure. Derived classes supply the
 * ordinal and date seeding and ScriptFile.
 */
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace Renvevio.Migrations
{
    public abstract partial class DatabaseInitOperations : IDatabaseInitializer
    {
        /// <summary>
        /// Abstract so each derived initializer decides how the ordinal table is filled;
        /// InitializeTable calls it only after CreateTable has recorded the table.
        /// </summary>
        protected abstract void InitializeTablePubOrdinal(MigrationBuilder builder);
        protected abstract void InitializeTablePubDate(MigrationBuilder builder);

        protected abstract string ScriptFile(string filename);

        protected DatabaseInitOperations()
        {

        }

        /// <summary>
        /// Creation must come first because the InsertData operations target these tables; swapping
        /// the calls would record inserts ahead of the tables they need.
        /// </summary>
        public void Init(MigrationBuilder builder)
        {
            CreateTable(builder);
            InitializeTable(builder);
        }

        public void Init(IServiceProvider serviceProvider, DbContext context)
        {
            #region Initialize basic data
            
            // Sequence entities are saved on their own before anything else, so every later step
            // runs after those rows are persisted.
            InitializeSequenceEntity(context);
        
            context.SaveChanges();

            InitializeDataTypeEntity(context);
            InitializeFunctionTypeEntity(context);
            InitializeFunctionEntity(context);
            InitializeCatgoryEntity(context);
            InitializeSpecificationEntity(context);

            // These steps also take the service provider; they and the type, function, category
            // and specification entities above are committed together by the final SaveChanges.
            InitializeOrganizationEntity(serviceProvider, context);
            InitializePublicObject(serviceProvider, context);
            InitializeSystemUserObject(serviceProvider, context);
            InitializeSystemDeptObject(serviceProvider, context);
            InitializeSystemWorkflowObject(serviceProvider, context);
            context.SaveChanges();
            #endregion
        }

        #region Database migration operations
        public void TryScriptInit(IServiceProvider serviceProvider, DbContext context)
        {
            var logger = serviceProvider.GetService<ILogger<IDatabaseInitializer>>();

            try
            {

                // Built with the context's provider name so the generated SQL matches the active
                // database.
                MigrationBuilder builder = new MigrationBuilder(context.Database.ProviderName);

                CreateDatabaseFunction(builder);

                var operations = builder.Operations;
                // With no operations recorded there is nothing to generate or execute, so the
                // method returns without touching the connection.
                if (!operations.Any())
                    return;

                var sqlGenerator = context.GetService<IMigrationsSqlGenerator>();
                var commandList = sqlGenerator.Generate(operations);
                var executor = context.GetService<IMigrationCommandExecutor>();
                var connection = context.GetService<IRelationalConnection>();
                executor.ExecuteNonQuery(commandList, connection);
            }
            catch (Exception exp)
            {
                // Any exception from building, generating or executing is logged and swallowed, so
                // callers never see it; the null-conditional call covers a provider with no logger
                // registered.
                logger?.LogError(exp, "Initialize database with script failed");
            }
        }
        #endregion

        #region Database Operations

        protected virtual void CreateTable(MigrationBuilder builder)
        {
            CreateTablePubOrdinal(builder);
            CreateTablePubDate(builder);
            CreateTablePubCity(builder);
            CreateTableTemporary(builder);
        }

        protected virtual void InitializeTable(MigrationBuilder builder)
        {
            InitializeTablePubOrdinal(builder);
            InitializeTablePubDate(builder);
            InitializeTablePubCity(builder);
            InitializeTableTemporary(builder);
            InitializeTableEmail(builder);
        }

        /// <summary>
        /// 创建临时表，用于应用初始化时批量更新、插入数据
        /// </summary>
        /// <param name="builder"></param>
        private void CreateTableTemporary(MigrationBuilder builder)
		{
            // A single int column with no primary key; InitializeTableTemporary puts one row in
            // it.
            builder.CreateTable(
                   name: "tb_sys_temporary",
                   columns: table => new
                   {
                       id = table.Column<int>(nullable: false),
                   });
        }

        private void CreateTablePubOrdinal(MigrationBuilder builder)
        {
            // Integer-keyed table whose rows come from the derived InitializeTablePubOrdinal.
            builder.CreateTable(
                   name: "tb_pub_ordinal",
                   columns: table => new
                   {
                       id = table.Column<int>(nullable: false),
                   },
                   constraints: table =>
                   {
                       table.PrimaryKey("PK_tb_pub_ordinal", x => x.id);
                   });
        }

        private void CreateTablePubDate(MigrationBuilder builder)
        {
            // Keyed by a DateTime, so each date can appear at most once.
            builder.CreateTable(
                   name: "tb_pub_date",
                   columns: table => new
                   {
                       id = table.Column<DateTime>(nullable: false),
                   },
                   constraints: table =>
                   {
                       table.PrimaryKey("PK_tb_pub_date", x => x.id);
                   });
        }

        private void CreateTablePubCity(MigrationBuilder builder)
        {
            // Each city row points to a parent through parent_id; english is required and holds at
            // most 64 Unicode characters.
            builder.CreateTable(
                   name: "tb_pub_city",
                   columns: table => new
                   {
                       id = table.Column<int>(nullable: false),
                       parent_id = table.Column<int>(nullable: false),
                       english = table.Column<string>(unicode: true, maxLength: 64, nullable: false),
                   },
                   constraints: table =>
                   {
                       table.PrimaryKey("PK_tb_sys_city", x => x.id);
                   });
        }

        private void InitializeTableTemporary(MigrationBuilder builder)
        {
            // Exactly one row, with id 0.
            builder.InsertData(
                table: "tb_sys_temporary",
                column: "id",
                value: 0);
        }

        private void InitializeTableEmail(MigrationBuilder builder)
        {
            // One row: id 99, owner_id 0, port 25, and empty strings for every text column.
            builder.InsertData(
                table: "tb_sys_email",
                columns: new string[] { "id", "owner_id", "email_address", "credential", "smtp_host", "smtp_port", "name" },
                values: new object[,]
                    {
                        { 99, 0, "", "", "", 25, "" },
                    });
        }
        #endregion
    }
}
