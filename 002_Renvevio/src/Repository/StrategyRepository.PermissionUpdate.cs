/*
 * Brings a strategy's stored permission rows in line with a requested set of role and department
 * groups. Each requested role and department pair is resolved to a permission id. The result is
 * compared by permission id with the rows already stored for the strategy. Matching rows get their
 * FrontDisplay refreshed, ids no longer requested are removed, and new ids are added with ids
 * taken from a generator.
 */
namespace Renvevio.Repository
{
    using Microsoft.EntityFrameworkCore;
    using Renvevio.DomainModels;
    using Renvevio.Interfaces;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    internal partial class StrategyRepository : RepositoryBase, IStrategyRepository
    {
        public async Task UpdateStrategyPermission(int id, IList<StrategyPermissionGroup> list)
        {
            // Only permissions for roles named in the request are loaded, and only the id, role
            // and department are kept, since that is all the lookup below needs.
            var roles = list.Select(e => e.RoleId).ToList();
            var job = await this.CurrentContext.Set<PermissionEntity>()
                 .Where(e => roles.Contains(e.RoleId.Value))
                 .Select(e => new PermissionEntity()
                 {
                     Id = e.Id,
                     RoleId = e.RoleId,
                     DeptId = e.DeptId,
                 }).ToListAsync();

            var currentPermission = new List<StrategyPermissionEntity>();

            foreach (var group in list)
            {
                foreach (var deptId in group.DeptId)
                {
                    // PermissionId is the first loaded permission matching both the group's role
                    // and this department; with no match FirstOrDefault leaves it 0.
                    var item = new StrategyPermissionEntity()
                    {
                        StrategyId = id,
                        RoleId = group.RoleId,
                        DeptId = deptId,
                        PermissionId = job.Where(e => e.RoleId == group.RoleId && e.DeptId == deptId).Select(e => e.Id).FirstOrDefault(),
                        FrontDisplay= group.FrontDisplay
                    };

                    currentPermission.Add(item);
                }
            }

            // Role and department come from the joined permission, not the strategy row, and the
            // inner join drops stored rows whose permission id has no permission row.
            var query =
                from c in this.CurrentContext.Set<StrategyPermissionEntity>()
                join p in this.CurrentContext.Set<PermissionEntity>() on c.PermissionId equals p.Id
                where c.StrategyId == id
                select new StrategyPermissionEntity()
                {
                    Id = c.Id,
                    StrategyId = c.StrategyId,
                    RoleId = p.RoleId.Value,
                    DeptId = p.DeptId.Value,
                    PermissionId = c.PermissionId,
                    FrontDisplay = c.FrontDisplay
                };

            var details = await query.ToListAsync();

            var addList = new List<int>();
            var removeList = new List<int>();

            // Except compares the two id lists as distinct sets, e.g. requested {5,7} against
            // stored {7,9} gives add {5} and remove {9}, while 7 is kept and updated.
            addList.AddRange(currentPermission.Select(e => e.PermissionId).ToList().Except(details.Select(e => e.PermissionId).ToList()));
            removeList.AddRange(details.Select(e => e.PermissionId).ToList().Except(currentPermission.Select(e => e.PermissionId).ToList()));

            var updateEntities = details.Where(y => currentPermission.Any(o => o.PermissionId == y.PermissionId)).ToList();

            foreach (var item in updateEntities)
            {
                // The kept row takes FrontDisplay from the first requested item with the same
                // strategy and permission id.
                item.FrontDisplay = currentPermission.FirstOrDefault(e => e.StrategyId == item.StrategyId && e.PermissionId == item.PermissionId).FrontDisplay;
            }

            this.UpdateRange(updateEntities);

            // Each change set is applied only when non-empty, so empty requests or no-change
            // updates skip the base calls.
            if (removeList.Any())
            {
                this.RemoveRange(details.Where(e => removeList.Contains(e.PermissionId)));
            }

            if (addList.Any())
            {
                // The generator is sized by the number of distinct new permission ids, and each
                // added entity gets its Id from Next() as the sequence is enumerated.
                var generator = this.CreateGenerator<StrategyEntity>(addList.Count);

                await this.AddRangeAsync(currentPermission.Where(e => addList.Contains(e.PermissionId)).Select(e =>
                {
                    e.Id = generator.Next();
                    return e;
                }));
            }
        }
    }
}
