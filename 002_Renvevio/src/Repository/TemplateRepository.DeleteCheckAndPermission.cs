/*
 * Checks whether a template can be deleted and creates a default permission entry for a template.
 * The delete check finds combined views whose source tables include any of the template's child
 * data sheets, and reports the first one found. The permission method looks up the permission of a
 * type-2 role with department -1 and builds a template permission from it with fixed flag values.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    /// <inheritdoc />
	public partial class TemplateRepository: RepositoryBase, ITemplateRepository
	{
        /// <summary>
        /// 检查模板是否允许被删除
        /// </summary>
        /// <param name="template">模板实体</param>
        /// <returns>
        /// 如果允许删除,则返回String.Empty,否则返回不允许被删除的原因
        /// </returns>
		public async Task<string> CheckDeleteTemplateAsync(TemplateEntity template)
		{
            string reason = string.Empty;

            // Only the child Ids matter; with no children, no query runs and the empty string
            // comes back, meaning deletion is allowed.
            List<int> dataSheets = template.Children.Select(e => e.Id).ToList();
            if (dataSheets.Any())
			{
                var q = CurrentContext.Set<ViewSourceEntity>().AsNoTracking();
				var u = CurrentContext.Set<ViewEntity>().AsNoTracking();

				// This query is deferred and is used as a subquery below: it yields the owners of
				// type-1 views that have a source table among the child Ids.
				var query = from s in q
							join v in u on s.Owner equals v.Id
							where v.Type == 1 && dataSheets.Contains(s.TableId)
				            select v.Owner;

				// Only Id and NativeName are projected, since the first match is enough to refuse
				// deletion and name the view.
				var view = await CurrentContext.Set<ViewCombineEntity>().AsNoTracking().Where(e=>query.Contains(e.Id)).Select(e=>new ViewCombineEntity()
				{
					Id=e.Id,
					NativeName=e.NativeName
				}).FirstOrDefaultAsync();

				if(!ReferenceEquals(view,null))
				{
					return $"组合视图来源表[{view.NativeName}]中引用了[{template.Name}]";
				}
			}

			return reason;
		}

        /// <inheritdoc />
		public async Task CreateTemplatePermissionAsync(int templateId)
		{
            var query = from p in EntityQuery<PermissionEntity>(false)
                        join r in EntityQuery<RoleEntity>(false)
                        on p.RoleId equals r.Id
                        where p.DeptId == -1 && r.Type == 2
                        select p.Id;

			IValueGenerator<int> generator = CreateGenerator<TemplatePermissionEntity>(1);

            // The value read is the permission's Id, not a role Id; with no match,
            // FirstOrDefaultAsync yields 0.
            int roleId=await query.FirstOrDefaultAsync();

			// The Id comes from the generator created above; department -1 matches the filter used
			// in the lookup.
			var domainModel = new TemplatePermissionEntity
			{
				Id = await generator.NextAsync(),
				TemplateId = templateId,
                PermissionId= roleId,
                DeptId=-1,
                Modify=1,
                Delete=1,
                View=1,
                Create=true,
                FastCreate=false,
                FastView=false,
                Check=false,
                Uncheck=false,
                Voided=false,
                Lock=false,
                Unlock=false,
                Export=3,
                Import=true,
                Print=true,
                DownLoad=true,
                Notice=false,
			};

			// The entity is handed to Add; this method itself makes no SaveChanges call.
			Add(domainModel);
		}
    }
}
