/*
 * Seeds the initial system data: the built-in administrator with its department, role category,
 * roles and permissions; three public lookup tables with their templates and fields; and two
 * reserved views over users and departments. Each Initialize method builds entities in memory,
 * draws ids from generators obtained through IRepositoryBase, and stages everything on the shared
 * DbContext with Add/AddRange, without calling SaveChanges. The two view methods also run a CREATE
 * VIEW statement at once through the context's relational connection. That SQL comes from the
 * virtual Build*ViewCommand methods, which read the generated table and column names by position.
 * The methods share hard-coded ids, such as user 2 and department -1, so changing an id in one
 * place means changing it wherever it is referenced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory;

namespace Renvevio.Migrations
{
    public abstract partial class DatabaseInitOperations : IDatabaseInitializer
    {
        /// <summary>
        /// 初始化组织机构实体对象
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="context"></param>
        private void InitializeOrganizationEntity(IServiceProvider serviceProvider, DbContext context)
        {
            // One DateTime.Today value is captured so that every row seeded by this method carries
            // the same CreateDate.
            DateTime today = DateTime.Today;
            // The administrator gets the fixed Id 2, and every other row in this method points to
            // it through CreateUser, UserId or user.Id, so the ids must stay in step.
            UserEntity user = new UserEntity
            {
                Id = 2,
                Name = "超级管理员", LoginName = "admin", Mobile = string.Empty, Email = string.Empty,
                State = true, Avatar = string.Empty, Signature = 0, IsDeleted = false,
                CreateUser = 2, CreateDate = today
            };
            var passwordHasher = serviceProvider.GetService<IPasswordHasher>();
            // Only a hash is stored, produced by the registered IPasswordHasher from the empty
            // string, so logging in as admin first requires an empty password.
            user.Password = passwordHasher.HashPassword(string.Empty); //默认密码：空字符串
            // The root department uses Id -1 and ParentId -2, and nothing seeded here has Id -2;
            // DeptPath becomes "-1/", the id followed by a slash.
            var compDept = new DepartmentEntity
            {
                Id = -1, ParentId = -2, Seq = 0,
                State = true, Code = "000", Name = "公司名称",
                FullName = "公司名称",
                DeptPath = (-1).ToString() + '/', Unit = true,
                CreateUser = user.Id, CreateDate = today
            };
            // The category id is not hard-coded but comes from this generator, so the roles below
            // must read defaultCate.Id rather than a literal.
            var generator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<CategoryEntity>(2);
            var defaultCate = new CategoryEntity
            {
                ParentId = -1,
                Type = (int)CategoryType.Role,
                Seq = 0,
                Name = "默认分类",
                State = true,
                CreateUser = user.Id,
                CreateDate = today
            };
            // The id is assigned before FullPath is built; if Next() returned 7, FullPath would be
            // "7/".
            defaultCate.Id = generator.Next();
            defaultCate.FullPath = defaultCate.Id + "/";
            // Four roles with fixed Ids 2 to 5 all belong to the default category, and each takes
            // its Type from a DefaultRoles member cast to int.
            var roles = new[] {
                new RoleEntity
                {
                    // Role 2 is the one that the administrator's permission below refers to.
                    Id= 2, Owner = defaultCate.Id , Type = (int)DefaultRoles.Admin, State = true ,Seq= 0, CreateUser = user.Id ,CreateDate = today,
                    Name = "系统管理员"
                },
                new RoleEntity{
                    Id= 3, Owner = defaultCate.Id , Type = (int)DefaultRoles.TemplateDesigner ,State = true,Seq = 0 , CreateUser = user.Id , CreateDate = today,
                    Name= "模板设计者"
                },
                new RoleEntity{
                    Id= 4, Owner = defaultCate.Id , Type = (int)DefaultRoles.WorkFlowDesigner , State = true, Seq = 0 , CreateUser = user.Id ,CreateDate = today ,
                    Name = "工作流设计者"
                },
                new RoleEntity{
                    Id = 5 , Owner = defaultCate.Id , Type = (int)DefaultRoles.DepartmentAdmin , State = true , Seq = 0 , CreateUser = user.Id ,CreateDate = today,
                    Name = "部门管理员"
                }
            };
            // This link places the administrator (2) in the root department (-1).
            var userRelationDept = new UserOrgEntity
            {
                Id = 2, UserId = user.Id, DeptId = compDept.Id, CreateUser = user.Id, CreateDate = today
            };
            // PermissionId 2 points to the first permission below, role 2 in department -1, which
            // gives the administrator the system administrator role.
            var userRelationPermission = new UserPermissionEntity
            {
                Id = 2, UserId = user.Id, PermissionId = 2, CreateUser = 2, CreateDate = today
            };
            // Permission rows exist only for roles 2, 3 and 4, each scoped to department -1; role
            // 5 has no permission row in this method.
            var permissions = new[]
            {
                new PermissionEntity
                {
                    // RoleId and DeptId must match the ids of the role and department created
                    // above.
                    Id = 2, RoleId = 2, DeptId = compDept.Id,CreateUser = user.Id, CreateDate = today
                },
                new PermissionEntity
                {
                    Id = 3, RoleId = 3,DeptId = compDept.Id, CreateUser = user.Id, CreateDate = today
                },
                new PermissionEntity
                {
                    Id = 4, RoleId = 4, DeptId = compDept.Id, CreateUser = user.Id, CreateDate = today
                }
            };
            // Add only starts tracking each entity as Added; the rows are written when the caller
            // saves the context.
            context.Add(user);
            context.Add(compDept);
            context.Add(defaultCate);
            // AddRange stages every element of the array in one call.
            context.AddRange(roles);
            context.Add(userRelationDept);
            context.Add(userRelationPermission);
            // Calling this method twice on the same context would stage entities with duplicate
            // fixed ids, which the context rejects when the second set is tracked or saved.
            context.AddRange(permissions);
        }
        /// <summary>
        /// 初始化公共数据库表
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="context"></param>
        private void InitializePublicObject(IServiceProvider serviceProvider, DbContext context)
        {
            // This must equal the administrator Id set in InitializeOrganizationEntity, because
            // every CreateUser and LastModUser below uses it.
            const int userid = 2; //系统用户ID
            DateTime today = DateTime.Today;

            // Each generator is asked for ids by entity type, and the Next() calls below follow
            // declaration order: three templates, three tables, then five fields.
            var objectGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<TemplateEntity>(3);
            var tableGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<DataSheetEntity>(3);
            var fieldGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<DataFieldEntity>(5);
            // All three constants have the same value, so the three lookup templates share the
            // owner -1000.
            const int ordinalCateId = -1000, dateCateId = -1000, regionCateId = -1000;
            // Templates come first because each data sheet stores its template's Id as Owner.
            var ordinalTemplate = new TemplateEntity
            {
                Id = objectGenerator.Next(),
                Owner = ordinalCateId,
                Name = "序号参照表",
                Type = 4,
                State = true,
                CreateUser = userid,
                CreateDate = today,
                LastModUser = userid
            };
            var dateTemplate = new TemplateEntity
            {
                Id = objectGenerator.Next(),
                Owner = dateCateId,
                Name = "日期参照表",
                Type = 4,
                State = true,
                CreateUser = userid,
                CreateDate = today,
                LastModUser = userid
            };
            var regionTemplate = new TemplateEntity
            {
                Id = objectGenerator.Next(),
                Owner = regionCateId,
                Name = "地区参照表",
                Type = 4,
                State = true,
                CreateUser = userid,
                CreateDate = today,
                LastModUser = userid
            };
            // Unlike the view sheets further down, these sheets use fixed table names, and
            // TableName and NormalizedName hold the same value.
            var ordinalTable = new DataSheetEntity
            {
                Id = tableGenerator.Next(),
                Owner = ordinalTemplate.Id,
                Name = "序号参照表",
                TableName = "tb_pub_ordinal",
                NormalizedName = "tb_pub_ordinal",
                Type = 3,
                Created = true,
                State = true,
                CreateUser = userid,
                CreateDate = today
            };
            var dateTable = new DataSheetEntity
            {
                Id = tableGenerator.Next(),
                Owner = dateTemplate.Id,
                Name = "日期参照表",
                TableName = "tb_pub_date",
                NormalizedName = "tb_pub_date",
                Type = 3,
                Created = true,
                State = true,
                CreateUser = userid,
                CreateDate = today
            };
            var regionTable = new DataSheetEntity
            {
                Id = tableGenerator.Next(),
                Owner = regionTemplate.Id,
                Name = "地区参照表",
                TableName = "tb_pub_city",
                NormalizedName = "tb_pub_city",
                Type = 3,
                Created = true,
                State = true,
                CreateUser = userid,
                CreateDate = today
            };
            // The ordinal table's single column is an integer "id", read-only, not null and sorted
            // ascending; NormalizedId is 0 and PrimaryKey is false.
            var tableOrdinalColumn = new DataFieldEntity
            {
                Id = fieldGenerator.Next(),
                Owner = ordinalTable.Id,
                Name = "序号",
                Seq = 0,
                BaseType = (short)DataFieldType.Integer,
                Column = "id",
                NormalizedId = 0,
                NormalizedName = "id",
                DataType = (int)DataFieldType.Integer,
                DbAccess = (int)DatabAccess.Read,
                DbOption = (int)SheetDbOption.NotNull,
                OrderBy = (int)SortOrder.Ascending,
                PrimaryKey = false
            };
            // The date table's single column is also named "id", but its types are Datetime.
            var tableDateColumn = new DataFieldEntity
            {
                Id = fieldGenerator.Next(),
                Owner = dateTable.Id,
                Name = "日期",
                Seq = 0,
                BaseType = (short)DataFieldType.Datetime,
                Column = "id",
                NormalizedId = 0,
                NormalizedName = "id",
                DataType = (int)DataFieldType.Datetime,
                DbAccess = (int)DatabAccess.Read,
                DbOption = (int)SheetDbOption.NotNull,
                OrderBy = (int)SortOrder.Ascending,
                PrimaryKey = false
            };
            // The region table has three fields, id, parent_id and name, each drawing the next
            // field id and owned by regionTable.Id.
            var dataFields = new[]
            {
                new DataFieldEntity
                {
                    Id = fieldGenerator.Next(),
                    Owner = regionTable.Id,
                    Name = "地区编号",
                    Seq = 0,
                    BaseType = (short)DataFieldType.Integer,
                    Column = "id",
                    NormalizedId = 0,
                    NormalizedName = "id",
                    DataType = (int)DataFieldType.Integer,
                    DbAccess = (int)DatabAccess.Read,
                    DbOption = (int)SheetDbOption.NotNull,
                    OrderBy = (int)SortOrder.Ascending,
                    PrimaryKey = false
                },
                new DataFieldEntity
                {
                    Id = fieldGenerator.Next(),
                    Owner = regionTable.Id,
                    Name = "上级地区编号",
                    Seq = 0,
                    BaseType = (short)DataFieldType.Integer,
                    Column = "parent_id",
                    NormalizedId = 0,
                    NormalizedName = "parent_id",
                    DataType = (int)DataFieldType.Integer,
                    DbAccess = (int)DatabAccess.Read,
                    DbOption = (int)SheetDbOption.NotNull,
                    OrderBy = (int)SortOrder.Ascending,
                    PrimaryKey = false
                },
                new DataFieldEntity
                {
                    Id = fieldGenerator.Next(),
                    Owner = regionTable.Id,
                    Name = "地区名称",
                    Seq = 0,
                    BaseType = (short)DataFieldType.Integer,
                    Column = "name",
                    NormalizedId = 0,
                    NormalizedName = "name",
                    DataType = (int)DataFieldType.Text,
                    DbAccess = (int)DatabAccess.Read,
                    DbOption = (int)SheetDbOption.NotNull,
                    OrderBy = (int)SortOrder.Ascending,
                    PrimaryKey = false
                }
            };
            // Each template, table and field is staged in parent-then-child order. The links are
            // plain Owner ids, so any save ordering depends on how the model maps them.
            context.Add(ordinalTemplate);
            context.Add(ordinalTable);
            context.Add(tableOrdinalColumn);
            context.Add(dateTemplate);
            context.Add(dateTable);
            context.Add(tableDateColumn);
            context.Add(regionTemplate);
            context.Add(regionTable);
            context.AddRange(dataFields);
        }

        /// <summary>
        /// 初始化系统用户（系统内置）
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="context"></param>
        private void InitializeSystemUserObject(IServiceProvider serviceProvider, DbContext context)
        {
            // The system user id again has to match the administrator seeded in
            // InitializeOrganizationEntity.
            const int userid = 2; //系统用户ID
            DateTime today = DateTime.Today;

            var objectGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<TemplateEntity>(1);
            var tableGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<DataSheetEntity>(1);
            var fieldGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<DataFieldEntity>(8);
            // The name generator supplies both the view's table name and its column names, and the
            // CREATE VIEW text uses them as they are.
            var tableName = serviceProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();

            // The template is filed under the DataView virtual category, cast to int, instead of
            // under a real category id.
            var viewTemplate = new TemplateEntity
            {
                Id = objectGenerator.Next(),
                Owner = (int)VirtualCategory.DataView,
                Type = 4,
                Name = "视图-系统用户",
                Seq = 0,
                State = true,
                CreateUser = userid,
                CreateDate = today,
                LastModUser = userid
            };
            // TableName is left unset here so the generator can fill it in from the finished sheet
            // on the next step.
            var viewDataSheet = new DataSheetEntity
            {
                Id = tableGenerator.Next(),
                Owner = viewTemplate.Id,
                Type = 3,
                Name = "系统用户",
                State = true,
                CreateUser = userid,
                CreateDate = today
            };
            // This runs after Id, Owner, Type and Name are set, so whatever the generator reads
            // from the sheet is already filled in.
            viewDataSheet.TableName = tableName.GenerateNormalizedTableName(viewDataSheet);

            // The order of this array is a contract: BuildUserViewCommand maps index 0 to u.id, 1
            // to user_name, and so on up to index 6, d.dept_name.
            var viewDataFields = new[]
            {
                new DataFieldEntity{BaseType = (short)DataFieldType.Integer,DataType = (int)DataFieldType.Integer,Name = "用户ID"},
                new DataFieldEntity{BaseType = (short)DataFieldType.Text,DataType = (int)DataFieldType.Text,Name = "用户昵称"},
                new DataFieldEntity{BaseType = (short)DataFieldType.Text,DataType = (int)DataFieldType.Text,Name = "用户账号"},
                new DataFieldEntity{BaseType = (short)DataFieldType.Text,DataType = (int)DataFieldType.Text,Name = "用户电话"},
                new DataFieldEntity{BaseType = (short)DataFieldType.Text,DataType = (int)DataFieldType.Text,Name = "用户邮箱"},
                new DataFieldEntity{BaseType = (short)DataFieldType.Integer,DataType = (int)DataFieldType.Integer,Name = "部门ID"},
                new DataFieldEntity{BaseType = (short)DataFieldType.Text,DataType = (int)DataFieldType.Text,Name = "部门名称"}
            };
            // One pass gives each field a fresh id, the sheet as owner, and its array index as
            // Seq, so Seq runs from 0 to 6.
            for (var i = 0; i < viewDataFields.Length; i++)
            {
                var col = viewDataFields[i];
                col.Id = fieldGenerator.Next();
                col.Owner = viewDataSheet.Id;
                col.Seq = i;
                // The column name is built from the Integer type code and the field's new id for
                // every field, so two fields differ in column name only through their ids.
                col.Column = tableName.GenerateNormalizedColumnName((int)DataFieldType.Integer, col.Id);
                col.NormalizedId = 0;
                col.NormalizedName = col.Column;
            }

            // The view entity reuses the data sheet's Id, and its Name is the generated table name
            // that CREATE VIEW uses.
            var viewEntity = new ViewEntity
            {
                Id = viewDataSheet.Id,
                Name = viewDataSheet.TableName,
                NativeName = "系统用户",
                Distinct = false,
                CreateUser = userid,
                CreateDate = today,
                Reserve = true,
                Type = (int)ViewType.Normal,
                Owner = 0
            };
            // Select is deferred, so these ViewFieldEntity objects are built when AddRange
            // enumerates them below, after the loop has set Id, Owner and Seq. Each copies its
            // field's Id, so view field ids match data field ids.
            var viewFields = viewDataFields.Select(e => new ViewFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Name = e.Name,
                Seq = e.Seq,
                Type = e.BaseType,
                SortOrder = 0,
                FieldId = 0
            });

            context.Add(viewTemplate);
            context.Add(viewDataSheet);
            context.AddRange(viewDataFields);
            context.Add(viewEntity);
            context.AddRange(viewFields);

            // The view is created by running SQL directly, unlike the staged rows, which wait for
            // a later save.
            var viewCommand = BuildUserViewCommand(context, viewDataSheet, viewDataFields);
            var connection = context.GetService<IRelationalConnection>();
            // The command has no parameters, so the parameter values, reader columns and logger
            // are passed as null. The statement runs at once on the context's connection and needs
            // the tables it selects from to already exist.
            viewCommand.ExecuteNonQuery(new RelationalCommandParameterObject(connection, null, null, context, null));
        }
        /// <summary>
        /// Being virtual, this can be overridden to emit different SQL for the same seven columns.
        /// It assumes dataFields has at least seven entries in the order set above.
        /// </summary>
        protected virtual IRelationalCommand BuildUserViewCommand(DbContext dbContext, DataSheetEntity table, IReadOnlyList<DataFieldEntity> dataFields)
        {
            var commandBuilder = dbContext.GetService<IRelationalCommandBuilderFactory>().Create();
            // The LEFT JOINs keep users who have no department, with null department columns, and
            // a user linked to two departments appears in two rows. Only rows with is_deleted not
            // equal to 1 and is_active equal to 1 are included.
            commandBuilder.Append("CREATE VIEW ").Append(table.TableName).Append(" AS SELECT ")
                .Append(" u.id AS ").Append(dataFields[0].Column)
                .Append(",u.user_name AS ").Append(dataFields[1].Column)
                .Append(",u.login_name AS ").Append(dataFields[2].Column)
                .Append(",u.mobile AS ").Append(dataFields[3].Column)
                .Append(",u.email AS ").Append(dataFields[4].Column)
                .Append(",d.id AS ").Append(dataFields[5].Column)
                .Append(",d.dept_name AS ").Append(dataFields[6].Column)
                .Append(" FROM tb_sys_user u ")
                .Append("\r\nLEFT JOIN tb_sys_user_org ud ON u.id = ud.user_id ")
                .Append("\r\nLEFT JOIN tb_sys_dept AS d ON ud.dept_id = d.id ")
                .Append("\r\nWHERE u.is_deleted <> 1 ").Append("AND u.is_active = 1");
            // Build fixes the appended text into a command that can be executed.
            return commandBuilder.Build();
        }
        /// <summary>
        /// Follows the same steps as InitializeSystemUserObject, but for a five-column view over
        /// departments.
        /// </summary>
        private void InitializeSystemDeptObject(IServiceProvider serviceProvider, DbContext context)
        {
            const int userid = 2; //系统用户ID
            DateTime today = DateTime.Today;

            var objectGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<TemplateEntity>(1);
            var tableGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<DataSheetEntity>(1);
            // Five Next() calls are made on this generator, one per field in the loop below.
            var fieldGenerator = serviceProvider.GetService<IRepositoryBase>().CreateGenerator<DataFieldEntity>(6);
            var tableName = serviceProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();

            var viewTemplate = new TemplateEntity
            {
                Id = objectGenerator.Next(),
                Owner = (int)VirtualCategory.DataView,
                Type = 4,
                Name = "视图-系统部门",
                Seq = 0,
                State = true,
                CreateUser = userid,
                CreateDate = today,
                LastModUser = userid
            };
            var viewDataSheet = new DataSheetEntity
            {
                Id = tableGenerator.Next(),
                Owner = viewTemplate.Id,
                Type = 3,
                Name = "系统部门",
                State = true,
                CreateUser = userid,
                CreateDate = today
            };
            // As with the user view, the name is generated only after the sheet's other properties
            // are set.
            viewDataSheet.TableName = tableName.GenerateNormalizedTableName(viewDataSheet);

            // The array order must match BuildDeptViewCommand: indices 0 to 2 come from the
            // department itself and 3 to 4 from its parent.
            var viewDataFields = new[]
            {
                new DataFieldEntity{BaseType = (short)DataFieldType.Integer,DataType = (int)DataFieldType.Integer,Name = "部门ID"},
                new DataFieldEntity{BaseType = (short)DataFieldType.Text,DataType = (int)DataFieldType.Text,Name = "部门编号"},
                new DataFieldEntity{BaseType = (short)DataFieldType.Text,DataType = (int)DataFieldType.Text,Name = "部门名称"},
                new DataFieldEntity{BaseType = (short)DataFieldType.Integer,DataType = (int)DataFieldType.Integer,Name = "上级部门ID"},
                new DataFieldEntity{BaseType = (short)DataFieldType.Text,DataType = (int)DataFieldType.Text,Name = "上级部门名称"}
            };
            // Seq takes the array index, 0 to 4, and each column name comes from the field's
            // freshly drawn id.
            for (var i = 0; i < viewDataFields.Length; i++)
            {
                var col = viewDataFields[i];
                col.Id = fieldGenerator.Next();
                col.Owner = viewDataSheet.Id;
                col.Seq = i;
                col.Column = tableName.GenerateNormalizedColumnName((int)DataFieldType.Integer, col.Id);
                col.NormalizedId = 0;
                col.NormalizedName = col.Column;
            }

            // Shares the data sheet's Id, with Reserve set to true and Owner set to 0, like the
            // user view.
            var viewEntity = new ViewEntity
            {
                Id = viewDataSheet.Id,
                Name = viewDataSheet.TableName,
                NativeName = "系统部门",
                Distinct = false,
                CreateUser = userid,
                CreateDate = today,
                Reserve = true,
                Type = (int)ViewType.Normal,
                Owner = 0
            };
            // As above, the projection runs during AddRange, after the loop has assigned ids.
            var viewFields = viewDataFields.Select(e => new ViewFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Name = e.Name,
                Seq = e.Seq,
                Type = e.BaseType,
                SortOrder = 0,
                FieldId = 0
            });

            // The view metadata is staged on the context, while the view itself is created by the
            // statement executed below.
            context.Add(viewTemplate);
            context.Add(viewDataSheet);
            context.AddRange(viewDataFields);
            context.Add(viewEntity);
            context.AddRange(viewFields);

            // The statement reads the generated names by position from viewDataFields.
            var viewCommand = BuildDeptViewCommand(context, viewDataSheet, viewDataFields);
            var connection = context.GetService<IRelationalConnection>();
            // Executes immediately with no parameters, like the user view, so tb_sys_dept must
            // already exist.
            viewCommand.ExecuteNonQuery(new RelationalCommandParameterObject(connection, null, null, context, null));
        }
        /// <summary>
        /// Requires at least five fields, indexed 0 to 4 in the order defined in
        /// InitializeSystemDeptObject.
        /// </summary>
        protected virtual IRelationalCommand BuildDeptViewCommand(DbContext dbContext, DataSheetEntity table, IReadOnlyList<DataFieldEntity> dataFields)
        {
            var commandBuilder = dbContext.GetService<IRelationalCommandBuilderFactory>().Create();
            // The department table is joined to itself on parent_id. A root such as department -1,
            // whose parent -2 has no row, still appears because of the LEFT JOIN, with null parent
            // id and name.
            commandBuilder.Append("CREATE VIEW ").Append(table.TableName).Append(" AS SELECT ")
                .Append(" d1.id AS ").Append(dataFields[0].Column)
                .Append(",d1.dept_number AS ").Append(dataFields[1].Column)
                .Append(",d1.dept_name AS ").Append(dataFields[2].Column)
                .Append(",d2.id AS ").Append(dataFields[3].Column)
                .Append(",d2.dept_name AS ").Append(dataFields[4].Column)
                .Append(" FROM tb_sys_dept d1 ")
                .Append("LEFT JOIN tb_sys_dept d2 ON d1.parent_id = d2.id");
            // The returned command is executed by the caller against the context's connection.
            return commandBuilder.Build();
        }
    }
}
