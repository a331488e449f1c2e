/*
 * Deletes data-spec lists together with their dependent rows, and turns a list's stored definition
 * into a SQL query over the DataSheetEntity table. Both query methods build the same syntax tree:
 * an optional TOP from the requested quantity, one C<id> column per non-attachment field resolved
 * through the EF model, a WHERE from the list's expression, and an ORDER BY on its first order
 * field. The SQL Server path runs the text on the context's own connection and shapes each row
 * into an expando object. The MySQL path hands the text to SqlQueryProvider with SiteId and UserId
 * values and returns a DataTable. Both results then pass through TemplatePluginUtils.Plugin.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Renvevio.Request;
using TemplateFieldSpecEntity = Renvevio.DomainModels.TemplateFieldSpecEntity;
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace Renvevio.Repository
{
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        #region Save and Remove 
        /// <summary>
        /// Passes RemoveRange key-only stubs for the rows tied to the given list ids: type-3
        /// summaries whose SpecId is in the list, the relations, sources and fields owned by those
        /// ids, and the list rows themselves. Nothing is awaited, so the returned task is already
        /// complete. An empty list makes every filter match nothing.
        /// </summary>
        private async Task SaveList(IList<int> list)
        {
            DiscardChanges();
            // Each query projects a new entity that carries only Id, so rows are named by key
            // without reading their other columns; LINQ queries are deferred and reach the
            // database only when enumerated.
            var s = from i in CurrentContext.Set<DataSpecSummaryEntity>()
                where list.Contains(i.SpecId) && i.Type == 3
                select new DataSpecSummaryEntity()
                {
                    Id = i.Id,
                };
            var d = from i in CurrentContext.Set<DataSpecListRelationEntity>()
                where list.Contains(i.Owner)
                select new DataSpecListRelationEntity()
                {
                    Id = i.Id
                };
            var s1 = from i in CurrentContext.Set<DataSpecListSourceEntity>()
                where list.Contains(i.Owner)
                select new DataSpecListSourceEntity()
                {
                    Id = i.Id
                };

            var s2 = from i in CurrentContext.Set<DataSpecListFieldEntity>()
                where list.Contains(i.Owner)
                select new DataSpecListFieldEntity()
                {
                    Id = i.Id,
                };

            var s3 = from i in CurrentContext.Set<DataSpecListEntity>()
                where list.Contains(i.Id)
                select new DataSpecListEntity()
                {
                    Id = i.Id
                };

            // Rows owned by the lists are passed before the list rows in s3, so each owner comes
            // after the rows that point to it.
            RemoveRange(s);
            RemoveRange(d);
            RemoveRange(s1);
            RemoveRange(s2);
            RemoveRange(s3);
            // Logs the count and the ids; for ids 3 and 8 the text ends with "identity =  3,8".
            _logger.LogInformation(
                $"remove {list.Count()} entity {typeof(DataSpecListEntity)} ,identity =  {string.Join<int>(',', list)}");


            await Task.CompletedTask;
        }
        #endregion
        #region Extended Methods 

        /// <summary>
        /// Builds the list's query, runs it on the context's connection and returns the shaped rows
        /// with the requested quantity. The second item is request.Quantity, not the number of rows
        /// read, so asking for 20 and getting 7 rows still returns 20.
        /// </summary>
        private async Task<Tuple<object, int>> ExecuteSqlServerQuery(DataSpecPagingRequest request,
            DataSpecListEntity entity)
        {
                 
            List<object> result = new List<object>();
            var table = new DataTable();

            Zennemex.Renvevio.Sql.Ast.QuerySpecification root =
                new Zennemex.Renvevio.Sql.Ast.QuerySpecification();
            List<int> sources = new List<int>();
             int total = request.Quantity;


             // A missing or zero SiteId is replaced with the model's project id; the request
             // object is changed in place, so the caller sees the new value.
             if (!request.SiteId.HasValue || request.SiteId.Value == 0)
            {
                request.SiteId = CurrentContext.Model.GetProjectId();
            }
             // A quantity of zero or less leaves out TOP, so every matching row is returned.
             if (total > 0)
            {
                root.Top = new Zennemex.Renvevio.Sql.Ast.TopClause(total);
            }
            // Id is always the first select item.
            root.SelectClause.Expressions.Add(new SelectScalarExpression("Id"));
            foreach (var item in entity.Columns)
            {
              
                // FindAsync gives null for an unknown id and fieldSpec.Type is read without a
                // check, so each Columns entry must name an existing field spec.
                var fieldSpec = await this.CurrentContext.Set<TemplateFieldSpecEntity>().FindAsync(item.Id);

                foreach (var colId in item.ColumnIds)
                {
                    if (root.SelectClause.Expressions.Any(e => e.ColumnName.Value.Equals(colId)))
                    {
                        continue;
                    }

                  
                    if (fieldSpec.Type != (int)DataFieldType.Attachment)
                    {
                        // A field's column id maps to the DataSheetEntity property C plus that id,
                        // e.g. 12 to C12. Ids with no such property, or only a shadow property,
                        // are skipped, and the property's mapped column name is what goes into the
                        // SQL.
                        var column =
                            CurrentContext.Model.FindEntityType(typeof(DataSheetEntity)).FindProperty("C" + colId);
                            if (column == null)
                            {
                                continue;

                            }
                            if (column.IsShadowProperty())
                            {
                                continue;
                            }

                            root.SelectClause.Expressions.Add(new SelectScalarExpression(column.GetColumnName()));
                    }

                    
                }

               
            }

            TableSource ret = new TableSource("DataSheetEntity");

            root.FromClause = new Zennemex.Renvevio.Sql.Ast.FromClause(ret);


            // The list's stored expression becomes the WHERE condition.
            BooleanExpression exp = entity.Expression.DataSpecExpression();
            WhereClause whereClause = new WhereClause(exp);
            root.WhereClause = whereClause;

            Zennemex.Renvevio.Sql.Ast.OrderByClause orderBy;
            // Only the first order field is used, and from it only the first column id.
            var def = entity.OrderFields.FirstOrDefault();
            if (def != null)
            {
                // Order 1 passes no sort direction, while every other value asks for Descending
                // explicitly.
                if (def.Order == 1)
                {
                    orderBy = new Zennemex.Renvevio.Sql.Ast.OrderByClause(new Zennemex.Renvevio.Sql.Ast.OrderByItem(
                        new Zennemex.Renvevio.Sql.Ast.IdentifierExpression(new Zennemex.Renvevio.Sql.Ast.Identifier(string.Format(CultureInfo.InvariantCulture,"C{0}",def.ColumnIds.FirstOrDefault())))));
                }
                else
                {
                    orderBy = new Zennemex.Renvevio.Sql.Ast.OrderByClause(new Zennemex.Renvevio.Sql.Ast.OrderByItem(
                        new Zennemex.Renvevio.Sql.Ast.IdentifierExpression(new Zennemex.Renvevio.Sql.Ast.Identifier(string.Format(CultureInfo.InvariantCulture,"C{0}",def.ColumnIds.FirstOrDefault()))),
                        Zennemex.Renvevio.Sql.Ast.SortOrder.Descending));
                }
                 
                root.OrderByClause = orderBy;
            }

            // A default token can never be canceled, so opening, executing and reading run to
            // completion.
            var cancellationToken = new CancellationToken();
            string sql = root.ToString();
          
            // The command runs on the connection owned by the EF context, which is opened only if
            // it is not open yet; the using disposes the command.
            using var cmd = CurrentContext.Database.GetDbConnection().CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = sql;
           
            if (cmd.Connection.State != ConnectionState.Open)
            {
                await cmd.Connection.OpenAsync(cancellationToken);
            }

            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (reader.Read())
            {
                // Each row becomes an ExpandoObject used as a dictionary, with one entry per
                // Columns item in their order.
                ExpandoObject expando = new ExpandoObject();
                var asV = expando as IDictionary<string, object>;

                foreach (var f in entity.Columns)
                {
                    // Repeated ids are dropped in first-seen order; ["4","4"] becomes ["4"] and
                    // takes the single-column branch.
                    List<string> list = new List<string>();
                    foreach (var cid in f.ColumnIds)
                    {
                        if (!list.Any(e => e == cid))
                        {
                            list.Add(cid);
                        }

                    }


                    if (list.Count == 1)
                    {
                        // Result columns are matched by name ignoring case. A name that is not in
                        // the result gives -1 and then a null value, without an exception.
                        var ordinal = Enumerable.Range(0, reader.FieldCount)
                            .Where(i => string.Equals(reader.GetName(i), $"C{list.First()}", StringComparison.OrdinalIgnoreCase))
                            .DefaultIfEmpty(-1).First();
                        var v = ordinal < 0 || await reader.IsDBNullAsync(ordinal, cancellationToken)
                            ? null
                            : reader.GetValue(ordinal);

                        var fieldSpec = await this.CurrentContext.Set<TemplateFieldSpecEntity>().FindAsync(f.Id);

                        // File fields are never added to the SELECT list, so the lookup above
                        // finds their column only when another field already selected the
                        // same C column, and otherwise gives null.
                        if (fieldSpec.Type == (int)DataFieldType.Attachment)
                        {
                            // The field's column id, parsed as long, is used as the Id of the
                            // DataSheetEntity row to load; an id that is not numeric makes
                            // long.Parse throw.
                            var colId = long.Parse(list.First());
                           
                            var fileVo = CurrentContext.Set<DataSheetEntity>().AsNoTracking()
                                .FirstOrDefault(e => e.Id == colId).ParseToViewModel<UploadFileViewModel>();
                            // Relative holds the cell value as text, or null when the cell was
                            // empty or its column was not in the result.
                            fileVo.Relative = v==null ?null: v.ToString();

                            // Entries are keyed by column id, so two Columns items that resolve to
                            // the same single id make Add throw on the duplicate key.
                            asV.Add(list.First(), fileVo);
                        }
                        else
                        {
                            asV.Add(list.First(),v);
                        }
                    }
                    else
                    {

                        // With several distinct ids, e.g. ["4","7"], the values go into a nested
                        // dictionary {"4": …, "7": …} stored under the field's Id rather than
                        // under a column id.
                        Dictionary<string, object> dict = new Dictionary<string, object>();

                        foreach (var cid in f.ColumnIds)
                        {
                            // GetOrdinal is used here, unlike the single-id branch, so every id in
                            // this branch must be a column of the result; .Result waits on the
                            // null check.
                            var vexis = 
                                reader.IsDBNullAsync(reader.GetOrdinal($"C{cid}"), cancellationToken).Result;
                                if (dict.ContainsKey(cid) == false)
                                {
                                    dict.Add(cid, vexis ? null : reader.GetValue(reader.GetOrdinal($"C{cid}")));
                                }

                        }

                        asV.Add(f.Id.ToString(), dict);
                    }
                }


                result.Add(asV);
                // Records the ordinal of the Id column for each row read.
                sources.Add(reader.GetOrdinal("Id"));
            }


            // The plugin's return value replaces the list, so whatever it returns is what the
            // caller gets.
            result = TemplatePluginUtils.Plugin(entity, result, true);
            
            
            return new Tuple<object, int>(result, total);
        }



        /// <summary>
        /// Builds the same query for MySQL and hands it to SqlQueryProvider instead of reading rows
        /// itself. Unlike the SQL Server path, Id is not added to the select list, and each
        /// attachment field gets a subquery column.
        /// </summary>
        private async Task<DataTable> ExecuteMySqlQuery(DataSpecPagingRequest request,
            DataSpecListEntity entity)
        {
             
            List<object> result = new List<object>();
            var dataTable = new DataTable();
           

            Zennemex.Renvevio.Sql.Ast.QuerySpecification root =
                new Zennemex.Renvevio.Sql.Ast.QuerySpecification();
            List<int> sources = new List<int>();
            int total = request.Quantity;


            // Same SiteId default as the SQL Server path; here the value is later offered to the
            // query as a parameter.
            if (request.SiteId == null || request.SiteId.Value == 0)
            {
                request.SiteId = CurrentContext.Model.GetProjectId();
            }


            if (total > 0)
            {
                root.Top = new Zennemex.Renvevio.Sql.Ast.TopClause(total);
            }

            foreach (var item in entity.Columns)
            {
               
                

                var fieldSpec = await this.CurrentContext.Set<TemplateFieldSpecEntity>().FindAsync(item.Id);

                foreach (var colId in item.ColumnIds)
                {
                    if (root.SelectClause.Expressions.Any(e => e.ColumnName.Value.Equals(colId)))
                    {
                        continue;
                    }

                    if (fieldSpec.Type != (int)DataFieldType.Attachment)
                    {
                        var column =
                            CurrentContext.Model.FindEntityType(typeof(DataSheetEntity)).FindProperty("C" + colId);
                        if (column == null)
                        {
                            continue;

                        }
                        if (column.IsShadowProperty())
                        {
                            continue;
                        }
                         
                        root.SelectClause.Expressions.Add(new SelectScalarExpression(column.GetColumnName()));
                    }

                    


                }

                // For an attachment field, a correlated subquery reads File from the
                // DataSheetEntity row whose Id equals this row's value in the field's first
                // column, named Attachment plus the field id. For field 9 over column 4 it ends
                // "WHERE f.Id = DataSheetEntity.C4) AS Attachment9".
                if (fieldSpec.Type == (int)DataFieldType.Attachment)
                {

                    root.SelectClause.Expressions
                    .Add(ExpressionFactory.FragmentScalarExpression(
                        $"(SELECT f.File FROM DataSheetEntity f WHERE f.Id = DataSheetEntity.C{item.ColumnIds.FirstOrDefault()}) AS Attachment{item.Id}"));
                }
            }

            TableSource ret = new TableSource("DataSheetEntity");

            root.FromClause = new Zennemex.Renvevio.Sql.Ast.FromClause(ret);


            BooleanExpression exp = entity.Expression.DataSpecExpression();
            WhereClause whereClause = new WhereClause(exp);
            root.WhereClause = whereClause;

            Zennemex.Renvevio.Sql.Ast.OrderByClause orderBy;
            var def = entity.OrderFields.FirstOrDefault();
            if (def != null)
            {
                if (def.Order == 1)
                {
                    orderBy = new Zennemex.Renvevio.Sql.Ast.OrderByClause(new Zennemex.Renvevio.Sql.Ast.OrderByItem(
                        new Zennemex.Renvevio.Sql.Ast.IdentifierExpression(new Zennemex.Renvevio.Sql.Ast.Identifier(string.Format(CultureInfo.InvariantCulture,"C{0}",def.ColumnIds.FirstOrDefault())))));
                }
                else
                {
                    orderBy = new Zennemex.Renvevio.Sql.Ast.OrderByClause(new Zennemex.Renvevio.Sql.Ast.OrderByItem(
                        new Zennemex.Renvevio.Sql.Ast.IdentifierExpression(new Zennemex.Renvevio.Sql.Ast.Identifier(string.Format(CultureInfo.InvariantCulture,"C{0}",def.ColumnIds.FirstOrDefault()))),
                        Zennemex.Renvevio.Sql.Ast.SortOrder.Descending));
                }
                 
                root.OrderByClause = orderBy;
            }

            var cancellationToken = new CancellationToken();
            string sql = root.ToString();
          

            // Rewrites any casing of the qualified Id, e.g. DATASHEETENTITY.ID, to exactly
            // DataSheetEntity.Id.
            sql = new Regex(@"datasheetentity\.Id", RegexOptions.IgnoreCase).Replace(sql, "DataSheetEntity.Id");

            using var cmd = CurrentContext.Database.GetDbConnection().CreateCommand();
            IRelationalConnection relationalConnection;
            // The query runs only when the connection yields an IRelationalConnection; otherwise
            // no query runs and the DataTable still goes through the plugin below.
            if (cmd.Connection.TryGetRelationalConnection(out relationalConnection))
            {
                var pd = dataTable.CreateDataReader(relationalConnection.DbConnection);

                _dataSpecRepositoryLogger.LogInformation(sql);

                // SiteId and UserId from the request are the named values the parameter provider
                // offers to the query.
                ExpressionContext expContext =new ExpressionContext(new Dictionary<string, object>()
                { { "SiteId", request.SiteId }, { "UserId", request.UserId } });

                SqlQueryProvider provider = new SqlQueryProvider(pd, DatabaseType.MySql);


                // The same total that set TOP is passed again; the boolean result is not read
                // afterwards.
                bool ret1 = await provider.TopQuery(sql, null, total, ((e) =>
                {

                    return expContext.ParameterValueProvider;

                }), cancellationToken);

            }



            // The plugin's return value is discarded here, so the DataTable is returned as it
            // stands after the call.
            TemplatePluginUtils.Plugin(entity, dataTable, false);
             
            return dataTable;
        }
        #endregion
    }
}
