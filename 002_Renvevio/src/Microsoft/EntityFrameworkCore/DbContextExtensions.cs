namespace Microsoft.EntityFrameworkCore
{
    using System;
    using System.Collections.ObjectModel;
    using System.Data.Common;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.ChangeTracking;
    using Microsoft.EntityFrameworkCore.Design;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Internal;
    using EntityFrameworkCore.Diagnostics;
    using Microsoft.EntityFrameworkCore.Query;
    using Microsoft.EntityFrameworkCore.Query.Internal;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.ValueGeneration;
    using Microsoft.Extensions.DependencyInjection;
    using Renvevio;
    using Renvevio.DomainModels;
    using Renvevio.Interfaces;

    /// <summary>
    /// DbContextExtensions
    /// </summary>
    public static class DbContextExtensions
    {
        /// <summary>
        /// SQL Like 正则表达式
        /// </summary>
        private static readonly Regex s_SqlLikeRegex = new Regex(@"[\^%_\[\]]");

        /// <summary>
        /// 获取 SQL Like 的正则表达式
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static Regex SqlLikeRegex(this DbContext a) => s_SqlLikeRegex;

        /// <summary>
        /// 获取数据库连接
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static DbConnection GetDbConnection(this DbContext context)
        {
            // Returns the connection the context itself uses, so opening or closing it also
            // affects the context's own operations.
            return context.Database.GetDbConnection();
        }

        /// <summary>
        /// 取得数据库连接工厂实例
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IDbProviderFactory GetDbProviderFactory(this DbContext context)
        {
            // Resolved from the context's internal service provider. The generic lookup returns
            // null rather than throwing when no factory is registered there.
            return context.GetInfrastructure().GetService<IDbProviderFactory>();
        }

        /// <summary>
        /// 取得服务实例
        /// </summary>
        /// <typeparam name="TService"></typeparam>
        /// <param name="context"></param>
        /// <returns></returns>
        public static TService GetService<TService>(this DbContext context)
        {
            // Called in static form on purpose: context.GetService<TService>() here would bind to
            // this same extension and recurse forever.
            return AccessorExtensions.GetService<TService>(context);
        }

        /// <summary>
        /// 取得或尝试取得服务实例
        /// </summary>
        /// <typeparam name="TService"></typeparam>
        /// <param name="context"></param>
        /// <returns></returns>
        public static TService TryGetService<TService>(this DbContext context)
        {
            // Any exception is swallowed, not only a missing registration, so every failure
            // collapses to the same result.
            try
            {
                return AccessorExtensions.GetService<TService>(context);
            }
            catch
            {
                // Null for reference types and zero or empty for value types, so callers cannot
                // tell a failure from a registered default.
                return default;
            }
        }

        /// <summary>
        /// 异步转换为通知集合
        /// </summary>
        /// <typeparam name="TSource">The type of the elements of source.</typeparam>
        /// <param name="source">An System.Linq.IQueryable<T> to create a list from.</param>
        /// <param name="cancellationToken">
        /// A System.Threading.CancellationToken to observe while waiting for the task to complete.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// The task result contains an System.ObjectModel.ObservableCollection<T> that contains elements from
        /// the input sequence.
        /// </returns>
        public static async Task<ObservableCollection<TSource>> ToNotifyListAsync<TSource>(this IQueryable<TSource> source, CancellationToken cancellationToken = default)
        {
            // An empty query yields an empty collection, never null. No handlers are attached yet,
            // so the Add notifications reach nobody.
            var results = new ObservableCollection<TSource>();

            // Streams rows one at a time instead of buffering a list first. Cancellation is
            // observed between rows, and a cancelled run returns no partial collection.
            await foreach (var entity in source.AsAsyncEnumerable().WithCancellation(cancellationToken))
            {
                results.Add(entity);
            }

            return results;
        }

        /// <summary>
        /// 异步转换为通知集合
        /// </summary>
        /// <typeparam name="TSource">The type of the elements of source.</typeparam>
        /// <param name="source">An System.Linq.IQueryable<T> to create a set from.</param>
        /// <param name="cancellationToken">
        /// A System.Threading.CancellationToken to observe while waiting for the task to complete.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// The task result contains an Microsoft.EntityFrameworkCore.ChangeTracking.ObservableHashSet<T> that contains elements from
        /// the input sequence.
        /// </returns>
        public static async Task<ObservableHashSet<TSource>> ToNotifySetAsync<TSource>(this IQueryable<TSource> source, CancellationToken cancellationToken = default)
        {
            var results = new ObservableHashSet<TSource>();

            // Rows equal under the element type's default equality are kept once, so the set can
            // hold fewer items than the query returned.
            await foreach (var entity in source.AsAsyncEnumerable().WithCancellation(cancellationToken))
            {
                results.Add(entity);
            }

            return results;
        }

        private static readonly int[] DesignerRoles = { (int)DefaultRoles.Admin, (int)DefaultRoles.TemplateDesigner, (int)DefaultRoles.WorkFlowDesigner };

        private static readonly int[] AdministratorRoles = { (int)DefaultRoles.Admin };

        /// <summary>
        /// The user holds, through a permission, an enabled administrator or designer role.
        /// </summary>
        public static Task<bool> CheckDesignerPermissionAsync(this DbContext context, int uid)
            => context.HasRoleAsync(new[] { uid }, DesignerRoles);

        public static Task<bool> CheckAdministratorPermissionAsync(this DbContext context, int uid)
            => context.HasRoleAsync(new[] { uid }, AdministratorRoles);

        /// <summary>
        /// Any of the users holds an enabled administrator role.
        /// </summary>
        public static Task<bool> CheckAdministratorPermissionAsync(this DbContext context, System.Collections.Generic.IReadOnlyList<int> uid)
            => context.HasRoleAsync(uid ?? Array.Empty<int>(), AdministratorRoles);

        private static Task<bool> HasRoleAsync(this DbContext context, System.Collections.Generic.IReadOnlyList<int> uid, int[] roleTypes)
        {
            var users = uid.ToList();
            return (from up in context.Set<UserPermissionEntity>()
                    join p in context.Set<PermissionEntity>() on up.PermissionId equals p.Id
                    join r in context.Set<RoleEntity>() on p.RoleId equals (int?)r.Id
                    where users.Contains(up.UserId) && r.State && roleTypes.Contains(r.Type)
                    select up.Id).AnyAsync();
        }
    }
}
