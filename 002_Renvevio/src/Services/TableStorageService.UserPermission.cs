/*
 * Works out which rows the current user may reach through a view or delete right on one sheet's
 * template, and keeps the result in the nested class's sets and its Permission field. Both public
 * methods pass a selector for the right and a kind number into one routine. That routine reads the
 * template rules tied to the user's permission ids. It also loads department paths for the and-sub
 * rules and, for viewing only, the condition commands. An All rule ends the run with no limits,
 * any collected limit gives Unknown, and finding none leaves None. The sets are shared and are
 * cleared on each run that gets past TryUpdateCode.
 */
namespace Renvevio.Services
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.EntityFrameworkCore;
    using Renvevio.DomainModels;
    using Renvevio.Interfaces;

    internal partial class TableStorageService
    {
        private partial class UserPermission
        {
            /// <summary>
            /// The current user's view right over the sheet's template.
            /// </summary>
            public Task CreateQueryPermission(IDbContextProvider provider, DataSheetEntity sheet)
            {
                // Kind 1 is the only value for which view-condition commands are loaded.
                return CreatePermission(provider, sheet, e => e.View, 1);
            }

            /// <summary>
            /// The current user's delete right over the sheet's template.
            /// </summary>
            public Task CreateDeletePermission(IDbContextProvider provider, DataSheetEntity sheet)
            {
                // With kind 2, ByCondition rules never load commands, so they add no limit to a
                // delete right.
                return CreatePermission(provider, sheet, e => e.Delete, 2);
            }

            /// <summary>
            /// Gathers the user's template rules for one right: All lifts every limit; otherwise
            /// the rows are limited to the rules' departments (with their sub-departments), the
            /// user's own rows and the view conditions. No rule at all gives None.
            /// </summary>
            private async Task CreatePermission(IDbContextProvider provider, DataSheetEntity sheet,
                Func<TemplatePermissionEntity, int> key, int kind)
            {
                // If the accessor or the user context is missing, uid becomes 0 and the rules are
                // looked up for user 0.
                var uid = provider.GetService<IUserContextAccessor>()?.UserContext?.Id ?? 0;
                // When TryUpdateCode returns false, the method returns before clearing anything,
                // so the sets and Permission from the previous run stay as they were.
                if (!TryUpdateCode(uid, sheet.Owner, kind))
                {
                    return;
                }

                _userSet.Clear();
                _deptSet.Clear();
                _deptPathSet.Clear();
                _viewCommands.Clear();
                Permission = UserPermissionType.None;

                var context = provider.Context;
                // This query is not run on its own; it is composed into the rule query below as a
                // subquery.
                var permissionIds = context.Set<UserPermissionEntity>().Where(e => e.UserId == uid).Select(e => e.PermissionId);
                var rules = await context.Set<TemplatePermissionEntity>().AsNoTracking()
                    .Where(e => e.TemplateId == sheet.Owner && permissionIds.Contains(e.PermissionId))
                    .ToListAsync();

                // Distinct stops a department shared by several and-sub rules from being looked up
                // twice. With no such rules, no department query is made.
                var pathDepts = rules.Where(e => key(e) == (int)PermissionType.ThisDeptAndSub || key(e) == (int)PermissionType.ThisUnitAndSub)
                    .Select(e => e.DeptId).Distinct().ToList();
                var paths = pathDepts.Any()
                    ? await context.Set<DepartmentEntity>().AsNoTracking().Where(e => pathDepts.Contains(e.Id)).Select(e => e.DeptPath).ToListAsync()
                    : new System.Collections.Generic.List<string>();
                // Only rules with a positive filter id count; for example, filter ids 5, 5 and 0
                // become the list [5].
                var filterIds = kind == 1
                    ? rules.Where(e => key(e) == (int)PermissionType.ByCondition && e.ViewFilterId > 0).Select(e => e.ViewFilterId).Distinct().ToList()
                    : new System.Collections.Generic.List<int>();

                foreach (var rule in rules)
                {
                    switch ((PermissionType)key(rule))
                    {
                        // The first All rule found drops whatever earlier rules added and returns
                        // at once, skipping the path and command loading below.
                        case PermissionType.All:
                            _userSet.Clear();
                            _deptSet.Clear();
                            _deptPathSet.Clear();
                            _viewCommands.Clear();
                            Permission = UserPermissionType.All;
                            return;
                        case PermissionType.ThisDept:
                        case PermissionType.ThisUnit:
                            _deptSet.Add(rule.DeptId);
                            break;
                        // Self limits rows to the current user's own id.
                        case PermissionType.Self:
                            _userSet.Add(uid);
                            break;
                    }
                }

                // Null or empty department paths are skipped.
                foreach (var path in paths.Where(e => !string.IsNullOrEmpty(e)))
                {
                    _deptPathSet.Add(path);
                }
                if (filterIds.Any())
                {
                    _viewCommands.AddRange(await context.Set<CommandEntity>().AsNoTracking().Where(e => filterIds.Contains(e.Id)).ToListAsync());
                }

                // If every rule had a type not handled in the switch, nothing was collected and
                // Permission stays None.
                if (_userSet.Any() || _deptSet.Any() || _deptPathSet.Any() || _viewCommands.Any())
                {
                    Permission = UserPermissionType.Unknown;
                }
            }
        }
    }
}
