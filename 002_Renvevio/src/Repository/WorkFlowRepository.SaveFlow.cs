/*
 * Reconciles a workflow's stored steps, links and data transfers with the graph carried on the
 * incoming entity: rows whose ids are gone are deleted, rows with positive ids are updated, and
 * rows with ids of zero or below are inserted. Steps are handled first so their new ids can be
 * written into the links. Links come next so their final ids can be stamped on the transfers, and
 * the workflow row itself comes last. New step, link and transfer ids all come from one generator,
 * while commands attached to steps draw from separate command generators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    internal partial class WorkFlowRepository : RepositoryBase, IWorkFlowRepository
    {
        public async Task Add(WorkFlowEntity entity)
        {
            var generator = CreateGenerator<WorkFlowEntity>(5);
            // Only the Id and AutoCommandId of the stored steps are loaded, which is enough to
            // decide which steps and commands to delete.
            var originActivities = await EntityQuery<WorkFlowActivityEntity>(true).Where(e => e.Owner == entity.Id).Select(e =>
                    new WorkFlowActivityEntity
                    {
                        Id = e.Id,
                        AutoCommandId = e.AutoCommandId
                    })
                .ToListAsync();
            var originActivityIds = originActivities.Select(e => e.Id).ToList();
            var originCommandIds =
                originActivities.Where(e => e.AutoCommandId > 0)
                    .Select(e => e.AutoCommandId).ToList();

            // Despite its name, this holds the ids of incoming steps that already exist, so any
            // stored step missing here is deleted below.
            var oldCommandIds = entity.NodeDataArray.Where(e => e.Id > 0).Select(e => e.Id).ToList();
            var removeActivitys = originActivityIds.Except(oldCommandIds);
            // A command is dropped when its step is still present but now arrives with
            // AutoCommandId 0. For example, stored step 12 with command 40, sent back with no
            // command, deletes command 40.
            var lostCommandIds = originActivities.Where(e =>
                    e.AutoCommandId > 0 && entity.NodeDataArray.Any(r => r.Id == e.Id && r.AutoCommandId == 0))
                .Select(e => e.AutoCommandId).Distinct().ToList();
            // Deletion goes through stub entities that carry only the key, so no full row is
            // loaded for them.
            RemoveRange(lostCommandIds.Select(id => new CommandEntity { Id = id }));
            RemoveRange(removeActivitys.Select(id => new WorkFlowActivityEntity {Id = id}));

            var currentCommandIds = entity.NodeDataArray.Where(e => e.AutoCommandId > 0).Select(e => e.AutoCommandId).ToList();
            // This catches commands that no incoming step references any more, such as those of
            // steps deleted above. Lost ids are excluded so that no command id is removed twice.
            var removeCommands = originCommandIds.Except(currentCommandIds).Except(lostCommandIds);
            RemoveRange(removeCommands.Select(e => new CommandEntity { Id = e }));

            // Commands whose id was already stored are updated in place, but their creation user
            // and date keep the stored values.
            foreach (var command in entity.NodeDataArray
                         .Where(e => e.AutoCommand != null && originCommandIds.Contains(e.AutoCommandId))
                         .Select(e => e.AutoCommand))
            {
                var commandEntry = Update(command);
                commandEntry.Property(e => e.CreateDate).IsModified = false;
                commandEntry.Property(e => e.CreateUser).IsModified = false;
            }
            // Existing steps whose command id is not among the stored ones get a fresh command id.
            // That id is written to both the step and the command before the command is added.
            var vmr = entity.NodeDataArray
                .Where(e => e.Id > 0 && e.AutoCommand != null && !originCommandIds.Contains(e.AutoCommandId)).ToList();
            var activityCommandGenerator = CreateGenerator<CommandEntity>(vmr.Count());
            foreach (var item in vmr)
            {
                item.AutoCommandId = await activityCommandGenerator.NextAsync();
                item.AutoCommand.Id = item.AutoCommandId;
                await AddAsync(item.AutoCommand);
            }
            var vkll = entity.NodeDataArray.Where(e => e.Id > 0);
            UpdateRange(vkll);
            var newVkll = entity.NodeDataArray.Where(e => e.Id <= 0).ToList();
            if (newVkll.Any())
            {
                var customerCommandGenerator = CreateGenerator<CommandEntity>(newVkll.Count(e => e.AutoCommand != null));
                foreach (var item in newVkll)
                {
                    // The temporary id is kept so that every link pointing at it can be moved to
                    // the generated id. For example, a new step sent as -1 and given 1007 turns
                    // links with PrevId or NextId -1 into 1007.
                    var oldId = item.Id;
                    var newId = await generator.NextAsync();
                    item.Id = newId;
                    item.Owner = entity.Id;
                    item.TemplateId = item.TemplateId;
                    await AddAsync(item);
                    foreach (var link in entity.LinkDataArray)
                    {
                        if (link.PrevId == oldId)
                        {
                            link.PrevId = newId;
                        }
                        if (link.NextId == oldId)
                        {
                            link.NextId = newId;
                        }
                    }
                    if(item.AutoCommand != null)
                    {
                        // Commands of new steps use their own generator, sized by how many new
                        // steps carry a command.
                        item.AutoCommandId = await customerCommandGenerator.NextAsync();
                        item.AutoCommand.Id = item.AutoCommandId;
                        await AddAsync(item.AutoCommand);
                    }
                }
            }

            var originDirections =
                (await EntityQuery<WorkFlowDirectionEntity>(true).Where(e => e.Owner == entity.Id).Select(e => e.Id).ToListAsync())
                .ToList();
            // This runs after the ids were rewired, so links to new steps still find them. A link
            // gets SendData only when its target step has Type 3, and a target not in the graph
            // yields false.
            foreach(var link in entity.LinkDataArray)
            {
                var nextEntity = entity.NodeDataArray.FirstOrDefault(e => e.Id == link.NextId);
                link.SendData = nextEntity != null && nextEntity.Type == 3;
            }

            var removeLinks = originDirections.Except(entity.LinkDataArray.Where(e => e.Id > 0).Select(e => e.Id).ToList());
            RemoveRange(removeLinks.Select(id => new WorkFlowDirectionEntity {Id = id}));
            var vkl =
                entity.LinkDataArray.Where(e => e.Id > 0);
            UpdateRange(vkl);
            var newVkl = entity.LinkDataArray.Where(e => e.Id <= 0).ToList();
            if (newVkl.Any())
            {
                // Temporary negative ids are replaced from the id range the steps share.
                foreach (var d in newVkl) d.Id = await generator.NextAsync();
                await AddRangeAsync(newVkl);
            }
            var originDataTransfers =
                (await EntityQuery<WorkFlowDataTransferEntity>(true).Where(e => e.Owner == entity.Id).Select(e => e.Id)
                    .ToListAsync()).ToList();
            var dataTransfers = new List<WorkFlowDataTransferEntity>();
            foreach (var link in entity.LinkDataArray)
            {
                // The link id is read only after new links received real ids above; otherwise the
                // temporary id would be stored as DirectionId.
                var dirId = link.Id;
                foreach (var item in link.DataTransfers)
                {
                    item.Owner = entity.Id;
                    item.DirectionId = dirId;
                }
                dataTransfers.AddRange(link.DataTransfers);
            }
            // Transfer ids are compared across all links at once, so a transfer moved to another
            // link is updated with its new DirectionId rather than deleted.
            var removeDataTransferIds =
                originDataTransfers.Except(dataTransfers.Where(e => e.Id > 0).Select(e => e.Id).ToList());
            RemoveRange(removeDataTransferIds.Select(id => new WorkFlowDataTransferEntity {Id = id}));

            var vki = dataTransfers.Where(e => e.Id > 0);
            UpdateRange(vki);
            var newVki = dataTransfers.Where(e => e.Id <= 0).ToList();
            if (newVki.Any())
            {
                foreach (var d in newVki) d.Id = await generator.NextAsync();
                await AddRangeAsync(newVki);
            }

            // The first step of Type 1 decides the workflow's template: its TemplateId when it is
            // a template, otherwise 0. Without such a step, the incoming TemplateId is kept.
            var startActivity = entity.NodeDataArray.FirstOrDefault(e => e.Type == 1);
            if(startActivity != null)
                entity.TemplateId = startActivity.IsTemplate ? startActivity.TemplateId : 0;
            // The workflow row is updated last and keeps its stored creation user and date.
            var entry = Update(entity);
            entry.Property(e => e.CreateUser).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;
        }
    }
}
