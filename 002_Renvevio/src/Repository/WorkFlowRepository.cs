/*
 * Resolves workflow participants, permissions and step-to-step form data, mostly through EF Core
 * queries from EntityQuery and, for department trees or dynamic columns, through raw SQL. Activity
 * lookups parse the comma-separated ids in UserId and, by UserIdType, fill the activity's User
 * list with matching users, departments or roles. GetWorkFlowTransferData walks from a task to its
 * previous task and the direction joining their activities, then builds a SELECT that copies
 * mapped source fields into target aliases. GetWorkFlowOpinionAsync reads one opinion record and
 * reshapes it into a name/value DataTable. Permission updates remove and add rows, then commit
 * once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.Repository
{
    partial class WorkFlowRepository : RepositoryBase, IWorkFlowRepository
    {
        /// <summary>
        /// Fills User on each activity in place and returns nothing. Only items with a non-blank
        /// UserId and ExecRightType 1 are touched, and a UserIdType other than 0, 1 or 3 leaves
        /// User as it was. Unlike QueryWorkFlowActivity, every branch here resolves to concrete
        /// users: by id, by department membership or by permission.
        /// </summary>
        public async Task GetWorkFlowActivityHandler(IList<WorkFlowActivityEntity> entity)
        {
            foreach (var item in entity)
            {
                if (!string.IsNullOrWhiteSpace(item.UserId) && item.ExecRightType == 1)
                {
                    // UserId is a comma list such as "3,7,,9"; empty tokens are dropped, giving
                    // [3,7,9]. A non-numeric token makes int.Parse throw a FormatException, which
                    // leaves the method with earlier items already filled.
                    var users = Array.ConvertAll(item.UserId.Split(",", StringSplitOptions.RemoveEmptyEntries), int.Parse);
                    if (users.Any())
                    {
                        var query = EntityQuery<UserEntity>(false);
                        switch (item.UserIdType)
                        {
                            case 0:
                                // Type 0: the ids are user ids, matched directly against
                                // UserEntity.
                                item.User = await query.Where(e => users.Contains(e.Id)).Select(e => new WorkFlowActivityAttribute
                                {
                                    Id = e.Id,
                                    Name = e.Name
                                }).ToListAsync();
                                break;
                            case 1:
                                // Type 1: the ids are department ids, and users are found through
                                // their UserOrgEntity rows in those departments.
                                var qdept = query.Join(EntityQuery<UserOrgEntity>(true).Where(e => users.Contains(e.DeptId)), u => u.Id, e => e.UserId, (u, e) => new WorkFlowActivityAttribute
                                {
                                    Id = u.Id,
                                    Name = u.Name
                                });
                                // A user in two of the listed departments yields two join rows, so
                                // Distinct keeps one entry per user.
                                item.User = await qdept.Distinct().ToListAsync();
                                break;
                            case 3:
                                // Type 3: the ids are permission ids, resolved through
                                // UserPermissionEntity; Distinct again collapses users who hold
                                // several of them.
                                var qperm = query.Join(EntityQuery<UserPermissionEntity>(true).Where(e => users.Contains(e.PermissionId)), u => u.Id, e => e.UserId, (u, e) => new WorkFlowActivityAttribute
                                {
                                    Id = u.Id,
                                    Name = u.Name
                                });
                                item.User = await qperm.Distinct().ToListAsync();
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns ids of users holding at least one of the comma-separated permission ids in
        /// roles, narrowed by departmentType or deptId. A blank roles string yields an empty list
        /// without touching the database. Branch order matters: AllDepartment and AllSubDepartment
        /// win over deptId, and deptId only counts when positive.
        /// </summary>
        public async Task<IList<int>> GetWorkFlowLimitedUser(string roles, int departmentType, int deptId)
        {
            IList<int> users = new List<int>();
            IList<int> permIds = null;
            //多角色需过滤的，必须要有相同的角色
            if (!string.IsNullOrWhiteSpace(roles))
            {
                permIds = Array.ConvertAll(roles.Split(",", StringSplitOptions.RemoveEmptyEntries), int.Parse);
            }
            if (permIds != null)
            {
                // Every user id holding any listed permission; a user with two matching
                // permissions appears twice, which the later Contains filters absorb.
                var userIds = await EntityQuery<UserPermissionEntity>(true).Where(e => permIds.Contains(e.PermissionId)).Select(e => e.UserId).ToArrayAsync();
                if (departmentType == (int)DepartmentType.AllDepartment)
                {
                    // Going through UserEntity drops permission rows whose user id has no matching
                    // UserEntity row.
                    users = await EntityQuery<UserEntity>(false).Where(e => userIds.Contains(e.Id)).Select(e => e.Id).ToListAsync();
                }
                else if (departmentType == (int)DepartmentType.AllSubDepartment)
                {
                    // Looks up the department of the signed-in WebUser in V$AUTH_USER, with USERID
                    // bound as a parameter.
                    var dept = await QueryCustomSqlDataSetAsync(@"SELECT A.DeptID FROM V$AUTH_USER A WHERE A.USERID = :USERID ", "T", new Dictionary<string, object> { { "USERID", WebUser.UserId } }).GetFirstStringAsync();
                    // Oracle hierarchical query: starting at that department, CONNECT BY takes
                    // each row whose DEPTCODE begins with the prior row's DEPTCODE, so from start
                    // code 01 the codes 0101 and 010102 are reached, giving users of the
                    // department and everything beneath it.
                    var ids = await QueryCustomSqlDataSetAsync(@"SELECT A.DeptID, A.USERID FROM V$AUTH_USER_EXT A START WITH A.DEPTID=:DEPTID CONNECT BY A.DEPTCODE LIKE(SELECT PRIOR A.DEPTCODE || '%' FROM DUAL)", "T", new Dictionary<string, object> { { "DEPTID", dept } }).ToListAsync();
                    // Keeps only subtree users who also hold a listed permission.
                    users = ids.Where(e => userIds.Contains((int)e["USERID"])).Select(e => (int)e["USERID"]).ToList();
                }
                else if (deptId > 0)
                {
                    // Users belonging to that one department, intersected with the permission
                    // holders.
                    var ids = await EntityQuery<UserOrgEntity>(true).Where(e => e.DeptId == deptId).Select(e => e.UserId).ToArrayAsync();
                    users = await EntityQuery<UserEntity>(false).Where(e => userIds.Contains(e.Id) && ids.Contains(e.Id)).Select(e => e.Id).ToListAsync();
                }
                else
                {
                    // No department scope: the result is the current user alone, and empty when
                    // that user holds none of the listed permissions.
                    users = await EntityQuery<UserEntity>(false).Where(e => userIds.Contains(e.Id) && e.Id == WebUser.UserId).Select(e => e.Id).ToListAsync();
                }
            }
            return users;
        }
        /// <summary>
        /// Maps user names to ids. Null or empty input returns an empty list, names with no
        /// matching user are simply absent, and two users sharing a listed name both appear.
        /// </summary>
        public async Task<IList<int>> GetWorkFlowLimitedUser(IList<string> names)
        {
            if (names != null && names.Any())
            {
                return await EntityQuery<UserEntity>(false).Where(e => names.Contains(e.Name)).Select(e => e.Id).ToListAsync();
            }
            return new List<int>();
        }

        /// <summary>
        /// Loads the first activity matching predicate, or null, and resolves its UserId list into
        /// id/name pairs of what UserIdType names: users (0), departments (1) or roles (2). Other
        /// types leave User untouched.
        /// </summary>
        public async Task<WorkFlowActivityEntity> QueryWorkFlowActivity(Expression<Func<WorkFlowActivityEntity, bool>> predicate)
        {
            var entity = await EntityQuery<WorkFlowActivityEntity>(true).Where(predicate).FirstOrDefaultAsync();
            if (entity == null) return null;
            if (!string.IsNullOrWhiteSpace(entity.UserId))
            {
                // Same comma-list parsing as in GetWorkFlowActivityHandler; a non-numeric token
                // throws before any lookup.
                var users = Array.ConvertAll(entity.UserId.Split(",", StringSplitOptions.RemoveEmptyEntries), int.Parse);
                switch (entity.UserIdType)
                {
                    case 0:
                        entity.User = await EntityQuery<UserEntity>(true).Where(e => users.Contains(e.Id)).Select(e => new WorkFlowActivityAttribute
                        {
                            Id = e.Id,
                            Name = e.Name
                        }).ToListAsync();
                        break;
                    case 1:
                        // Here type 1 returns the department names themselves, not the users in
                        // them.
                        entity.User = await EntityQuery<DepartmentEntity>(true).Where(e => users.Contains(e.Id)).Select(e => new WorkFlowActivityAttribute
                        {
                            Id = e.Id,
                            Name = e.Name
                        }).ToListAsync();
                        break;
                    case 2:
                        entity.User = await EntityQuery<RoleEntity>(true).Where(e => users.Contains(e.Id)).Select(e => new WorkFlowActivityAttribute
                        {
                            Id = e.Id,
                            Name = e.Name
                        }).ToListAsync();
                        break;
                    default:
                        break;
                }
            }
            // Both specs are replaced with fresh empty attributes on every returned activity,
            // whatever the loaded entity held.
            entity.MessageSpec = new WorkFlowActivityAttribute();
            entity.RollbackSpec = new WorkFlowActivityAttribute();
            return entity;
        }

        /// <summary>
        /// Returns one entry per permission of workflow id, carrying the permission id with its
        /// role's name; an unknown workflow gives an empty list.
        /// </summary>
        public async Task<IList<IdNameUnitResource>> GetWorkFlowPermission(int id)
        {
            // The workflow holds role permissions (role and department), named by their role.
            var ids = await EntityQuery<WorkFlowPermissionEntity>(true).Where(e => e.WorkFlowId == id).Select(e => e.PermissionId).ToArrayAsync();
            // Inner join on the nullable RoleId: a permission whose RoleId is null or matches no
            // role is dropped from the result.
            return await EntityQuery<PermissionEntity>(false).Where(e => ids.Contains(e.Id)).Join(EntityQuery<RoleEntity>(false), e => e.RoleId, r => (int?)r.Id, (e, r) => new IdNameUnitResource
            {
                Id = e.Id,
                Name = r.Name
            }).ToListAsync();
        }
        /// <summary>
        /// Replaces the permission rows of workflow id with one row per role in list and commits
        /// once with SaveChangesAsync. Nothing is written when SetWorkFlowPermission returns false;
        /// the entity collection it hands out is what gets removed before new rows are added.
        /// </summary>
        public async Task UpdateWorkFlowPermission(int id, IList<IdNameUnitResource> list)
        {
            if (SetWorkFlowPermission(id, list, out var entity))
            {
                // An empty list removes the rows in entity and adds none.
                if (list.Any())
                {
                    if (entity.Any())
                    {
                        DbContextProvider.Context.Set<WorkFlowPermissionEntity>().RemoveRange(entity);
                    }
                    // The Ids in list are matched as role ids; an id with no RoleEntity produces
                    // no row, and RoleName is copied from the role at write time.
                    var ids = list.Select(e => e.Id).ToArray();
                    // ToList runs the role query before AddRangeAsync, so the new rows are built
                    // from the role table as it stands now.
                    await DbContextProvider.Context.Set<WorkFlowPermissionEntity>().AddRangeAsync(EntityQuery<RoleEntity>(false).Where(e => ids.Contains(e.Id)).Select(e => new WorkFlowPermissionEntity
                    {
                        WorkFlowId = id,
                        RoleId = e.Id,
                        RoleName = e.Name
                    }).ToList());
                }
                else if (entity.Any())
                {
                    DbContextProvider.Context.Set<WorkFlowPermissionEntity>().RemoveRange(entity);
                }
                await DbContextProvider.Context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Returns the data a task receives from its previous task: the previous task's whole form
        /// for a countersign step, otherwise a DataSet built from the direction's field mappings.
        /// Task, its activity, previous task and the direction between their activities must each
        /// be found; any miss, no mappings or no mapped column returns an empty DataSet.
        /// </summary>
        public async Task<object> GetWorkFlowTransferData(string id)
        {
            var currentTask = await EntityQuery<WorkFlowTaskEntity>(true).Where(e => e.Id == id).FirstOrDefaultAsync();
            if (currentTask != null)
            {
                var currentActivity = await EntityQuery<WorkFlowActivityEntity>(false).Where(e => e.Id == currentTask.ActivityId).FirstOrDefaultAsync();
                if (currentActivity != null)
                {
                    var prevTask = await EntityQuery<WorkFlowTaskEntity>(true).Where(e => e.Id == currentTask.PrevId).FirstOrDefaultAsync();
                    if (prevTask != null)
                    {
                        // The direction is the edge from the previous task's activity to the
                        // current one; its id keys the field mappings below.
                        var direction = await EntityQuery<WorkFlowDirectionEntity>(false).Where(e => e.PrevId == prevTask.ActivityId && e.NextId == currentTask.ActivityId).FirstOrDefaultAsync();
                        if (direction != null)
                        {
                            //查询数据表定义
                            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetBuilder = e => new DataSheetEntity
                            {
                                Id = e.Id,
                                Owner = e.Owner,
                                Type = e.Type,
                                TableName = e.TableName,
                                Name = e.Name
                            };
                            // The sheet and field projections load only the columns used below,
                            // such as TableName, Owner and Column.
                            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldBuilder = e => new DataFieldEntity
                            {
                                Id = e.Id,
                                Owner = e.Owner,
                                BaseType = e.BaseType,
                                FieldLength = e.FieldLength,
                                Scale = e.Scale,
                                Column = e.Column,
                                Name = e.Name
                            };
                            // Sheets of both templates come back together and are told apart later
                            // by Owner.
                            var dataSheets = await GetTemplateSheetAndFields(e => e.Owner == currentTask.TemplateId || e.Owner == prevTask.TemplateId, sheetBuilder, fieldBuilder, false);
                            // Countersign activities other than the head hand over the previous
                            // task's complete form data for its report, bypassing the field
                            // mappings.
                            if (currentActivity.Type != (int)WorkflowActivityType.Head && currentActivity.DealType == (int)WorkflowActivityProcessType.Countersign)
                            {
                                return await DbContextProvider.Context.GetService<ITableStorage>().GetFormDataAsync(dataSheets.Where(e => e.Owner == prevTask.TemplateId).ToList(), prevTask.ReportId);
                            }
                            // Each transfer row maps a SourceField id on the previous template to
                            // a TergetField on the current one.
                            var query = EntityQuery<WorkFlowDataTransferEntity>(false).Where(e => e.DirectionId == direction.Id);
                            var args = await query.ToListAsync();
                            if (args.Any())
                            {
                                var sql = new StringBuilder();
                                sql.Append("SELECT ");
                                var attribute = new List<string>();
                                var table = new List<string>();
                                var where = new List<string>();
                                var adapter = new DataSet();
                                var connection = DbContextProvider.Context.GetDbConnection();
                                var dataAdapter = DbContextProvider.Context.GetDbProviderFactory().CreateDataAdapter();
                                var selectCommand = connection.CreateCommand();
                                selectCommand.CommandType = CommandType.Text;
                                dataAdapter.SelectCommand = selectCommand;
                                // The current template's master sheet names the result table;
                                // without it nothing is mapped and an empty DataSet is returned.
                                var template = dataSheets.FirstOrDefault(e => e.Owner == currentTask.TemplateId && e.Type == (int)DataSheetType.Master);
                                if (template == null)
                                {
                                    return adapter;
                                }
                                var runtime = DbContextProvider.RuntimeSqlGenerationHelper;
                                // For each sheet of the previous template, every mapping whose
                                // source field lives on that sheet becomes a select item: column
                                // AMT of table A mapped to target T gives A.AMT AS T, both names
                                // delimited by the provider helper.
                                foreach (var item in dataSheets.Where(e => e.Owner == prevTask.TemplateId))
                                {
                                    // count snapshots the select list so the table is added only
                                    // when this sheet contributed at least one column.
                                    var count = attribute.Count;
                                    foreach (var arg in args)
                                    {
                                        var field = item.Children.FirstOrDefault(e => e.Id == arg.SourceField);
                                        if (field != null)
                                        {
                                            attribute.Add(runtime.DelimitIdentifier(field.Column, item.TableName) + " AS " + runtime.DelimitIdentifier(arg.TergetField.ToString()));
                                        }
                                    }
                                    // Contains keeps a table listed once even if two sheets share
                                    // a TableName.
                                    if (attribute.Count > count && !table.Contains(item.TableName))
                                    {
                                        table.Add(item.TableName);
                                    }
                                }
                                if (attribute.Any())
                                {
                                    sql.AppendJoin(',', attribute);
                                    sql.Append(" FROM ");
                                    // Tables are listed comma-separated, an implicit join whose
                                    // conditions follow in WHERE.
                                    sql.AppendJoin(',', table.Select(e => runtime.DelimitIdentifier(e)));
                                    // After the join conditions, the first table's RID is pinned
                                    // to prevTask.ReportId, so all joined rows belong to that one
                                    // report.
                                    if (table.Any())
                                    {
                                        if (table.Count > 1)
                                        {
                                            // Every further table is tied to the first by equal
                                            // RID: with tables A, B and C the conditions are A.RID
                                            // = B.RID and A.RID = C.RID.
                                            for (var z = 1; z < table.Count; z++)
                                            {
                                                where.Add(runtime.DelimitIdentifier("RID", table.ElementAt(0)) + " = " + runtime.DelimitIdentifier("RID", table.ElementAt(z)) + " ");
                                            }
                                        }
                                        where.Add($"{runtime.DelimitIdentifier("RID", table.ElementAt(0))} = {prevTask.ReportId}");
                                    }
                                    // WHERE 1=1 lets every condition be appended with a uniform
                                    // AND, e.g. SELECT A.X AS T1,B.Y AS T2 FROM A,B WHERE 1=1 AND
                                    // A.RID = B.RID AND A.RID = 42 (delimiters omitted).
                                    sql.Append($" WHERE 1=1 ");
                                    if (where.Any())
                                    {
                                        sql.Append(" AND ").AppendJoin(" AND ", where);
                                    }
                                    // The SQL text is formatted into the message only when Debug
                                    // logging is enabled.
                                    if (_logger.IsEnabled(LogLevel.Debug))
                                    {
                                        _logger.LogDebug($"Query workflow data command, {sql}");
                                    }
                                    selectCommand.CommandText = sql.ToString();
                                    // Fill runs the command and stores the rows in a table named
                                    // with the master sheet's id as a string.
                                    dataAdapter.Fill(adapter, template.Id.ToString());
                                    dataAdapter.SelectCommand.Dispose();
                                    dataAdapter.Dispose();
                                    // The context's connection is left closed after the fill.
                                    if (connection.State != ConnectionState.Closed)
                                    {
                                        connection.Close();
                                    }
                                    return adapter;
                                }
                            }
                        }
                    }
                }
            }
            return new DataSet();
        }

        /// <summary>
        /// 查询工作流意见详情
        /// </summary>
        public async Task<DataTable> GetWorkFlowOpinionAsync(int recordId, WorkFlowActivityEntity entity)
        {
            // Builds a name/value description of one opinion record for the activity's opinion
            // template, or returns null when OpinionTemplate is not positive, the sheet or its
            // fields are missing, or recordId has no row. Raw values are first copied into a typed
            // table, then only its first row is reshaped into rows of the result.
            var result = default(DataTable);
            if (entity.OpinionTemplate > 0)
            {
                var template = await EntityQuery<DataSheetEntity>(false).Where(e => e.Id == entity.OpinionTemplate).FirstOrDefaultAsync();
                if (template != null)
                {
                    var columns = await EntityQuery<DataFieldEntity>(false).Where(e => e.Owner == template.Id).Select(e => new
                    {
                        Column = e.Column,
                        Type = e.BaseType
                    }).ToListAsync();
                    if (columns.Any())
                    {
                        // The fixed RID, ACTION_TIME and ACTION_USER columns come first, followed
                        // by every template field column; only RID is bound as a parameter.
                        var dataSet = QueryCustomSqlDataSetAsync($"SELECT RID, ACTION_TIME, ACTION_USER, {string.Join(",", columns.Select(e => e.Column)) } FROM {template.TableName} WHERE RID=:RID", "T", new Dictionary<string, object>
                        {
                            {"RID", recordId }
                        });
                        var table = new DataTable();
                        var dataTable = await dataSet.GetFirstTableAsync();
                        using (var reader = dataTable.CreateDataReader())
                        {
                            // Column order must match the select: the first three values are
                            // copied by position and the field values by ordinal lookup of their
                            // name.
                            table.Columns.Add("RID", typeof(int));
                            table.Columns.Add("ACTION_TIME", typeof(string));
                            table.Columns.Add("ACTION_USER", typeof(string));
                            foreach (var item in columns)
                            {
                                // Only date-time fields are typed as DateTime; any field type
                                // other than string, numeric or date-time, integer and decimal
                                // fields among them, is typed as string.
                                table.Columns.Add(item.Column, item.Type == (short)DataFieldType.Text ? typeof(string) : item.Type == (short)DataFieldType.Numeric ? typeof(float) : item.Type == (short)DataFieldType.Datetime ? typeof(DateTime) : typeof(string));
                            }
                            while (reader.Read())
                            {
                                var dr = table.NewRow();
                                // Assigning ItemArray converts each value to its column type, so a
                                // Numeric field is held as a float.
                                dr.ItemArray = new object[] { reader.GetValue(0), reader.GetValue(1), reader.GetValue(2) }
                                    .Concat(columns.Select(e => reader.GetValue(reader.GetOrdinal(e.Column)))).ToArray();
                                table.Rows.Add(dr);
                            }
                        }
                        if (table.Rows.Count > 0)
                        {
                            // Result columns are OPINION, TYPEFACE, PARA_RETURN_ROWS and WIDTH,
                            // then per source column an AS_D column and, for template fields, an
                            // AS_D..._DISPLAY column. Rows are added positionally, so field rows
                            // put the name in OPINION, the value in TYPEFACE and the AS_D alias in
                            // PARA_RETURN_ROWS.
                            result = new DataTable();
                            try
                            {
                                result.Columns.Add("OPINION", typeof(string));
                                // OpinionArgs is split on spaces, and the first token fills
                                // TYPEFACE.
                                var typeface = entity.OpinionArgs.Split(" ");
                                result.Columns.Add("TYPEFACE", typeof(string));
                                result.Columns.Add("PARA_RETURN_ROWS", typeof(string));
                                result.Columns.Add("WIDTH", typeof(string));
                                var width = 0;
                                // With a second token, its text after the first character is read
                                // as a number: for "Arial x12", 12 gives width 336, and an extra
                                // header row without width is added first. With one token, width
                                // stays 0 and the single header row gets width 14.
                                if (typeface.Length > 1)
                                {
                                    if (int.TryParse(typeface[1][1..], out var font))
                                    {
                                        width = font * 28;
                                    }
                                    result.Rows.Add(entity.OpinionArgs, typeface[0]);
                                }
                                if (width <= 0)
                                {
                                    result.Rows.Add(entity.OpinionArgs, typeface[0], Environment.NewLine, 14);
                                }
                                else
                                {
                                    result.Rows.Add(entity.OpinionArgs, typeface[0], Environment.NewLine, width);
                                }
                                // Only the first fetched row is reshaped; further rows with the
                                // same RID are ignored.
                                var row = table.Rows[0];
                                foreach (DataColumn column in table.Columns)
                                {
                                    // Every source column, RID and the ACTION ones included, gets
                                    // an AS_D column; _DISPLAY columns are added only for names
                                    // not starting with RID or ending in TIME or USER.
                                    var dt = $"AS_D{ column.ColumnName}";
                                    result.Columns.Add(dt, typeof(string));
                                    if (!column.ColumnName.StartsWith("RID") && !column.ColumnName.EndsWith("TIME") && !column.ColumnName.EndsWith("USER"))
                                    {
                                        result.Columns.Add($"{dt}_DISPLAY", typeof(string));
                                    }
                                    // DateTime fields: a past value yields its date as yyyy-MM-dd
                                    // plus the AS_D alias, a value not earlier than now gets the
                                    // long "f" format and no alias. A null value becomes an empty
                                    // string, fails TryParse and adds no row.
                                    if (column.DataType == typeof(DateTime))
                                    {
                                        if (DateTime.TryParse(row[column].ToString(), out var value))
                                        {
                                            if (DateTime.Compare(DateTime.Now, value) > 0)
                                            {
                                                result.Rows.Add(column.ColumnName, ((DateTime)row[column]).ToString("yyyy-MM-dd"), "AS_D" + column.ColumnName);
                                            }
                                            else
                                            {
                                                result.Rows.Add(column.ColumnName, ((DateTime)row[column]).ToString("f"));
                                            }
                                        }
                                    }
                                    else if (column.ColumnName.StartsWith("ACTION_"))
                                    {
                                        // ACTION_TIME is a string column, so it is parsed from
                                        // text under the same past/future rule; ACTION_USER is
                                        // copied as text.
                                        if (column.ColumnName.EndsWith("TIME"))
                                        {
                                            if (DateTime.TryParse(row[column].ToString(), out var value))
                                            {
                                                if (DateTime.Compare(DateTime.Now, value) > 0)
                                                {
                                                    result.Rows.Add(column.ColumnName, value.ToString("yyyy-MM-dd"), "AS_D" + column.ColumnName);
                                                }
                                                else
                                                {
                                                    result.Rows.Add(column.ColumnName, value.ToString("f"));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            result.Rows.Add(column.ColumnName, row[column].ToString());
                                        }
                                    }
                                    else
                                    {
                                        // Every remaining column but RID came from the template
                                        // field list; RID finds no field and adds no row.
                                        var column1 = columns.FirstOrDefault(e => e.Column == column.ColumnName);
                                        switch (column1?.Type)
                                        {
                                            // Text fields append a $V('AS_D..._DISPLAY') reference
                                            // to the value and add a _DISPLAY row; text that
                                            // parses as a number is shown with N formatting, e.g.
                                            // 1234.5 as 1,234.50 under an en-US culture.
                                            case (int)DataFieldType.Text:
                                                result.Rows.Add(column.ColumnName, row[column].ToString() + $"$V('{dt}_DISPLAY')", "AS_D" + column.ColumnName);
                                                if (float.TryParse(row[column].ToString(), out _))
                                                {
                                                    result.Rows.Add($"{column.ColumnName}_DISPLAY", string.Format("{0:N}", float.Parse(row[column].ToString())));
                                                }
                                                else
                                                {
                                                    result.Rows.Add($"{column.ColumnName}_DISPLAY", row[column].ToString());
                                                }
                                                break;
                                            case (int)DataFieldType.Numeric:
                                                result.Rows.Add(column.ColumnName, row[column].ToString() + $"$V('{dt}_DISPLAY')", "AS_D" + column.ColumnName);
                                                // Numeric fields follow the same pattern; the value
                                                // already holds a float, so N formatting applies
                                                // unless it is empty.
                                                result.Rows.Add($"{column.ColumnName}_DISPLAY", float.TryParse(row[column].ToString(), out var number) ? string.Format("{0:N}", number) : row[column].ToString());
                                                break;
                                            case (int)DataFieldType.Integer:
                                                // Integer and Decimal fields, typed as string in the
                                                // working table, are copied as plain text with no
                                                // display row.
                                                result.Rows.Add(column.ColumnName, row[column].ToString());
                                                break;
                                            case (int)DataFieldType.Decimal:
                                                result.Rows.Add(column.ColumnName, row[column].ToString());
                                                break;
                                            // Datetime fields never reach here, since their
                                            // DateTime column is handled by the first branch.
                                            case (int)DataFieldType.Datetime:
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure while reshaping is logged at Debug with the message
                                // and at Error with the exception, and the partly filled result is
                                // still returned.
                                _logger.LogDebug($"Query task option error, {ex.Message}");
                                _logger.LogError(ex, "Query task option error");
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}
