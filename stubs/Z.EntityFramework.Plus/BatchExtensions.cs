// Stand-in for the batch delete/update extensions of Z.EntityFramework.Plus (not available here):
// only the members the core calls, done through EF Core 3.1 metadata and raw SQL. The rows are
// picked by the query, then changed by key, in a transaction of their own unless one is open.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace Z.EntityFramework.Plus
{
    public static class BatchExtensions
    {
        public static int Delete<T>(this IQueryable<T> query) where T : class
            => DeleteAsync(query).GetAwaiter().GetResult();

        public static int Update<T>(this IQueryable<T> query, Expression<Func<T, T>> updateFactory) where T : class
            => UpdateAsync(query, updateFactory).GetAwaiter().GetResult();

        public static async Task<int> DeleteAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken = default) where T : class
        {
            var context = GetContext(query);
            var entityType = context.Model.FindEntityType(typeof(T));
            var keys = entityType.FindPrimaryKey().Properties;
            // Unlike Z.EntityFramework.Plus, which sends one set-based DELETE without loading
            // anything, the key values of every matching row are read first and each row is
            // deleted by a statement of its own, inside the transaction ExecuteAsync opens when
            // none is current.
            var rows = await query.Select(KeySelector<T>(keys, Array.Empty<Expression>())).ToListAsync(cancellationToken);
            if (rows.Count == 0) return 0;

            var helper = context.GetService<ISqlGenerationHelper>();
            var table = helper.DelimitIdentifier(entityType.GetTableName(), entityType.GetSchema());
            return await ExecuteAsync(context, rows, cancellationToken, (command, row) =>
            {
                var sql = new StringBuilder("DELETE FROM ").Append(table).Append(" WHERE ");
                AppendKeyFilter(sql, command, helper, keys, row);
                return sql.ToString();
            });
        }

        public static async Task<int> UpdateAsync<T>(this IQueryable<T> query, Expression<Func<T, T>> updateFactory, CancellationToken cancellationToken = default) where T : class
        {
            if (!(updateFactory.Body is MemberInitExpression init))
                throw new ArgumentException("The update must be a member initialization: e => new T { ... }", nameof(updateFactory));

            var context = GetContext(query);
            var entityType = context.Model.FindEntityType(typeof(T));
            var keys = entityType.FindPrimaryKey().Properties;
            var parameter = updateFactory.Parameters[0];

            // Each assigned column is read as it is now and as the update computes it, in one query.
            var assigned = new List<IProperty>();
            var values = new List<Expression>();
            foreach (var binding in init.Bindings.OfType<MemberAssignment>())
            {
                var property = entityType.FindProperty(binding.Member.Name)
                    ?? throw new InvalidOperationException($"'{binding.Member.Name}' is not a mapped property of {typeof(T).Name}.");
                assigned.Add(property);
                values.Add(Expression.MakeMemberAccess(parameter, binding.Member));
                values.Add(binding.Expression);
            }
            if (assigned.Count == 0) return 0;

            var selector = KeySelector<T>(keys, values, parameter);
            var rows = await query.Select(selector).ToListAsync(cancellationToken);
            if (rows.Count == 0) return 0;

            var helper = context.GetService<ISqlGenerationHelper>();
            var table = helper.DelimitIdentifier(entityType.GetTableName(), entityType.GetSchema());
            // Each row gets its own UPDATE, guarded by the values read for it, so the count can be
            // lower than the rows read if another writer changed one; the library instead sends a
            // single UPDATE for the whole query with no such guard.
            return await ExecuteAsync(context, rows, cancellationToken, (command, row) =>
            {
                var sql = new StringBuilder("UPDATE ").Append(table).Append(" SET ");
                for (var i = 0; i < assigned.Count; i++)
                {
                    if (i > 0) sql.Append(", ");
                    sql.Append(helper.DelimitIdentifier(assigned[i].GetColumnName())).Append(" = ")
                       .Append(AddParameter(command, helper, assigned[i], row[keys.Count + 2 * i + 1]));
                }
                sql.Append(" WHERE ");
                AppendKeyFilter(sql, command, helper, keys, row);
                // The row is changed only while the assigned columns still hold what was read, so a
                // concurrent change makes this row count as not updated.
                for (var i = 0; i < assigned.Count; i++)
                {
                    sql.Append(" AND ");
                    AppendEquals(sql, command, helper, assigned[i], row[keys.Count + 2 * i]);
                }
                return sql.ToString();
            });
        }

        private static Expression<Func<T, object[]>> KeySelector<T>(IReadOnlyList<IProperty> keys, IList<Expression> values, ParameterExpression parameter = null)
        {
            parameter ??= Expression.Parameter(typeof(T), "e");
            var items = keys.Select(k => (Expression)Expression.MakeMemberAccess(parameter, k.PropertyInfo ?? (MemberInfo)k.FieldInfo))
                .Concat(values)
                .Select(e => (Expression)Expression.Convert(e, typeof(object)));
            return Expression.Lambda<Func<T, object[]>>(Expression.NewArrayInit(typeof(object), items), parameter);
        }

        private static void AppendKeyFilter(StringBuilder sql, DbCommand command, ISqlGenerationHelper helper, IReadOnlyList<IProperty> keys, object[] row)
        {
            for (var i = 0; i < keys.Count; i++)
            {
                if (i > 0) sql.Append(" AND ");
                AppendEquals(sql, command, helper, keys[i], row[i]);
            }
        }

        private static void AppendEquals(StringBuilder sql, DbCommand command, ISqlGenerationHelper helper, IProperty property, object value)
        {
            sql.Append(helper.DelimitIdentifier(property.GetColumnName()));
            if (value == null)
                sql.Append(" IS NULL");
            else
                sql.Append(" = ").Append(AddParameter(command, helper, property, value));
        }

        private static string AddParameter(DbCommand command, ISqlGenerationHelper helper, IProperty property, object value)
        {
            var name = "zp" + command.Parameters.Count;
            var mapping = property.GetRelationalTypeMapping();
            command.Parameters.Add(mapping.CreateParameter(command, helper.GenerateParameterName(name), value, property.IsNullable));
            return helper.GenerateParameterNamePlaceholder(name);
        }

        private static async Task<int> ExecuteAsync(DbContext context, IList<object[]> rows, CancellationToken cancellationToken, Func<DbCommand, object[], string> build)
        {
            var database = context.Database;
            var connection = database.GetDbConnection();
            var opened = connection.State != System.Data.ConnectionState.Open;
            if (opened) await database.OpenConnectionAsync(cancellationToken);
            var own = database.CurrentTransaction == null ? await database.BeginTransactionAsync(cancellationToken) : null;
            try
            {
                var count = 0;
                foreach (var row in rows)
                {
                    using var command = connection.CreateCommand();
                    command.Transaction = database.CurrentTransaction?.GetDbTransaction();
                    var timeout = database.GetCommandTimeout();
                    if (timeout.HasValue) command.CommandTimeout = timeout.Value;
                    command.CommandText = build(command, row);
                    count += await command.ExecuteNonQueryAsync(cancellationToken);
                }
                if (own != null) await own.CommitAsync(cancellationToken);
                return count;
            }
            catch
            {
                if (own != null) await own.RollbackAsync(cancellationToken);
                throw;
            }
            finally
            {
                own?.Dispose();
                if (opened) await database.CloseConnectionAsync();
            }
        }

        private static readonly FieldInfo QueryCompilerField = typeof(EntityQueryProvider).GetField("_queryCompiler", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo QueryContextFactoryField = typeof(QueryCompiler).GetField("_queryContextFactory", BindingFlags.NonPublic | BindingFlags.Instance);

        private static DbContext GetContext<T>(IQueryable<T> query)
        {
            if (query is IInfrastructure<IServiceProvider> infrastructure)
                return infrastructure.GetService<ICurrentDbContext>().Context;

            // A composed query keeps the context only inside the EF Core query provider.
            if (query.Provider is EntityQueryProvider provider
                && QueryCompilerField?.GetValue(provider) is QueryCompiler compiler
                && QueryContextFactoryField?.GetValue(compiler) is IQueryContextFactory factory)
            {
                return factory.Create().Context;
            }
            throw new NotSupportedException("The query does not come from an EF Core DbContext.");
        }
    }
}
