/*
 * Stores workflows through the shared repository and its DbContext. AddWorkFlow saves the given
 * workflow under an id taken from a generator. It also copies the activities owned by the
 * workflow's previous id, and creates commands for each copy. It then renumbers the direction
 * links while keeping each link's parent chain. EditWorkFlow gives new ids only to incoming
 * directions that are not already stored, then marks the workflow as updated. RemoveWorkFlow and
 * SubmitChangeWorkFlow both pass the commit option to the base SubmitChange and set Disabled on
 * the workflow: removal disables first, while submitting disables afterwards and only on Complete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Renvevio.Interfaces;
using Renvevio.DomainModels;

namespace Renvevio.Repository
{
    partial class WorkFlowRepository : RepositoryBase, IWorkFlowRepository
    {
        public async Task<int> AddWorkFlow(WorkFlowEntity entity)
        {
            var generator = GeneratorFactory.CreateGenerator<int>(entity);

            // The previous id must be kept before reassignment, because activities are looked up
            // by it as owner.
            int originID = entity.Id;

            entity.Id = await generator.NextAsync();

            var directions = entity.Directions;

            var activities = await QueryEntityAsync<List<WorkFlowActivityEntity>>(new WorkFlowActivityEntity { Owner = originID });

            foreach (var ac in activities)
            {
                ac.Owner = entity.Id;
                ac.Id = await generator.NextAsync();
                var ov = FindOriginValues(ac);
                base.Repository.AddValue(ref ov, ac, false);

                await base.Repository.MCommandRepository.CreateCommandsAsync(ac);
            }

            // Only start links (Previous == 0) are kept at first; the walk below renumbers them
            // and appends the links reachable from them, so links unreachable from a start are not
            // saved.
            entity.Directions = (from e in directions where e.Previous == 0 select e).ToList();
            // The stored Count is one more than the link count, which also caps the walk at
            // directions.Count passes.
            entity.Count = directions.Count + 1;
            base.Repository.AddValue(entity, false);

            var innerList = new List<int> { 0 };
            var newList = new List<int> { 0 };
            // Walks the links breadth-first from the start (Previous == 0); innerList holds
            // original ids, so children match against ids from before renumbering, and newList
            // the ids they were given, which each child takes as its Previous. The loop runs
            // at most directions.Count passes and stops when no new ids were found.
            for (int i = 0; i < entity.Count - 1 && i < innerList.Count; i++)
            {
                foreach (var dir in directions)
                {
                    if (dir.Previous == innerList[i])
                    {
                        innerList.Add(dir.Id);
                        dir.Id = generator.Next();
                        newList.Add(dir.Id);
                        // newList[i] is the new id of the parent found at index i; for example,
                        // start link 5 renumbered to 101 gives innerList [0,5] and newList
                        // [0,101], so a link with Previous 5 gets Previous 101.
                        dir.Previous = newList[i];
                        dir.Owner = entity.Id;
                        // Start links are already in the list, so this check stops them being
                        // added twice.
                        if (!entity.Directions.Contains(dir))
                        {
                            entity.Directions.Add(dir);
                        }
                    }
                }
            }

            return await base.DbContext.SaveChangesAsync();
        }

        public async Task<int> EditWorkFlow(int id, WorkFlowEntity entity)
        {
            var generator = GeneratorFactory.CreateGenerator<int>(entity);

            var origin = await QueryEntityAsync<WorkFlowEntity>(new WorkFlowEntity { Id = id });

            var originDirections = origin.Directions.Select(e => e.Id).ToList();
            // Directions already stored for this workflow are dropped, so only new ones receive
            // generated ids and this owner.
            entity.Directions.RemoveAll(e =>originDirections.Contains(e.Id));

            entity.Directions.ForEach(e =>
            {
                e.Id = generator.Next();
                e.Owner = entity.Id;
            });
            List<WorkFlowDirectionEntity> dirs = new List<WorkFlowDirectionEntity>();
            entity.Directions.ForEach(e =>
            {
                if (originDirections.Contains(e.Id))
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;

                    dirs.Add(e);
                };
            });
            entity.Directions.RemoveAll(dirs.Contains);

            base.Repository.SetUpdate(entity);
            return await base.DbContext.SaveChangesAsync();
        }

        public async Task<int> SubmitChangeWorkFlow(int id, AsyncCommitOption action)
        {
            // The submit result is what gets returned, even when Complete also saves the disable.
            int ret = await base.SubmitChange(action);

            switch (action)
            {
                case AsyncCommitOption.Complete: 
                    var it = await QueryEntityAsync<WorkFlowEntity>(new WorkFlowEntity { Id = id});
                    it.Disabled = true;
                    base.Repository.SetUpdate(it);
                    await base.DbContext.SaveChangesAsync();
                
                    break;

                default:
                    break;
            }

            return ret;
        }

        public async Task<int> RemoveWorkFlow(int id, AsyncCommitOption action)
        {
            var it = await QueryEntityAsync<WorkFlowEntity>(new WorkFlowEntity { Id = id });
            it.Disabled = true;
            base.Repository.SetUpdate(it);
            await base.DbContext.SaveChangesAsync();
            // The disable is saved before the commit option is applied, and the commit's result is
            // returned.
            return await SubmitChange(action);
        }
    }
}
