/*
 * Loads one template with its creator and editor names and the ids of certain special data fields,
 * and saves a template together with the Hide flags of chosen data fields. GetByIdAsync reads the
 * template row, looks up both user names in one query, maps the entity through the caller's
 * delegate, then fills field-id properties from fields found on the template's type-0 data sheets.
 * UpdateAsync loads the fields to change first, then attaches the template, stamps it, flips each
 * field's Hide flag and saves inside a retry strategy, and calls CommitTransactionIfCan on the
 * same context afterwards.
 */
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Renvevio.Resources;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        /// <summary>
        /// Get template resource by Id.
        /// </summary>
        /// <param name="id">The template Id.</param>
        /// <param name="func">The delegate function. This provide the mapping between the entity to resource.</param>
        /// <returns>The template resource. This resource should map from the template entity by provide the delegate function</returns>
        public async Task<TemplateAttributeResource> GetByIdAsync(int id, Func<TemplateEntity, TemplateAttributeResource> func)
        {
            // Only the listed columns are read; Creator and Editor are not part of the projection
            // and are filled from the user lookup below. The result is null when no template has
            // this id.
            var entity = await this.EntityQuery<TemplateEntity>()
                .Where(t => t.Id == id)
                .Select(t => new TemplateEntity()
                {
                    Id = t.Id,
                    Owner = t.Owner,
                    Seq = t.Seq,
                    Name = t.Name,
                    Type = t.Type,
                    State = t.State,
                    WorkMode = t.WorkMode,
                    AddMode = t.AddMode,
                    ViewMode = t.ViewMode,
                    EditMode = t.EditMode,
                    DisplayMode = t.DisplayMode,
                    AddRow = t.AddRow,
                    DelRow = t.DelRow,
                    ScrollBar = t.ScrollBar,
                    PdfOption = t.PdfOption,
                    UploadMode = t.UploadMode,
                    Zero = t.Zero,
                    LastModDate = t.LastModDate,
                    LastModUser = t.LastModUser,
                    CreateDate = t.CreateDate,
                    CreateUser = t.CreateUser,
                    Hide = t.Hide,
                    StrategyId = t.StrategyId,
                    Version = t.Version,
                    EnterOption = t.EnterOption
                })
                .FirstOrDefaultAsync();

            if (entity != null)
            {
                // Both user names come from one query; when CreateUser equals LastModUser the
                // dictionary holds a single key that both lookups hit. A user id with no row
                // leaves that name unset.
                var userIds = await this.EntityQuery<UserEntity>()
                    .Where(e => e.Id == entity.CreateUser || e.Id == entity.LastModUser)
                    .ToDictionaryAsync(e => e.Id, e => e.Name);

                if (userIds.TryGetValue(entity.CreateUser, out var creator))
                {
                    entity.Creator = creator;
                }

                if (userIds.TryGetValue(entity.LastModUser, out var editor))
                {
                    entity.Editor = editor;
                }

                // The mapped resource is the object the field-id setters below write into.
                var template = func?.Invoke(entity);

                // Only data sheets whose Type is 0 are searched for special fields.
                var type = 0;

                // Query filters are ignored for data fields only, so fields they would exclude
                // still count, while the sheet side stays filtered; fields with NormalizedId 0 or
                // less are dropped.
                var dataFieldsQuery = this.EntityQuery<DataSheetEntity>()
                    .Join(
                        this.EntityQuery<DataFieldEntity>()
                            .IgnoreQueryFilters(),
                        t => t.Id,
                        f => f.Owner,
                        (t, f) => new {t, f}
                    )
                    .Where(
                        d => d.t.Owner == entity.Id && d.t.Type == type &&
                             d.f.NormalizedId > 0
                    )
                    .Select(d => d.f);

                // Keyed by NormalizedId, so two matching fields that share one NormalizedId make
                // ToDictionaryAsync throw.
                var dataFields = await dataFieldsQuery
                    .Select(d => new DataFieldEntity()
                    {
                        Id = d.Id,
                        NormalizedId = d.NormalizedId,
                        Hide = d.Hide
                    })
                    .ToDictionaryAsync(e => e.NormalizedId, e => e);

                // Maps a NormalizedId to the resource property that receives the field's Id; for
                // example a field with NormalizedId 7 and Id 42 sets StartDateFieldId to 42. Codes
                // without an entry are ignored.
                var actions = new Dictionary<int, Action<DataFieldEntity>>
                {
                    [1] = field => { template.FormFieldId = field.Id; },
                    [5] = field => { template.AddRecordFieldId = field.Id; },
                    [6] = field => { template.DeleteRecordFieldId = field.Id; },
                    [7] = field => { template.StartDateFieldId = field.Id; },
                    [8] = field => { template.StartTimeFieldId = field.Id; },
                    [10] = field => { template.EndTimeFieldId = field.Id; },
                };

                foreach (var entry in actions)
                {
                    if (dataFields.TryGetValue(entry.Key, out var field))
                    {
                        entry.Value.Invoke(field);
                    }
                }


                return template;
            }

            // No template matched the id, so null is returned.
            return default;
        }


        public async Task UpdateAsync(
            TemplateEntity entity,
            IReadOnlyDictionary<int, bool> fieldVisibility
        )
        {
            var dbContext = GetDbContext();

            // Ids in fieldVisibility with no matching field are skipped, because the loop below
            // walks only the fields found here.
            var updateFields = await this.EntityQuery<DataFieldEntity>()
                .Where(f => fieldVisibility.Keys.Contains(f.Id))
                .ToDictionaryAsync(f => f.Id, f => f);

            var saveChangesWithRetryStrategy =
                SaveChangesWithRetry(
                    dbContext,
                    RepositoryLogEvent.UpdateAsync,
                    nameof(ITemplateRepository),
                    nameof(ITemplateRepository.UpdateAsync)
                );

            // The attach, the value changes and the save all run inside the delegate, so each
            // retry attempt repeats them.
            await saveChangesWithRetryStrategy.ExecuteAsync( async () =>
            {
                dbContext.Attach(entity);

                var entry = dbContext.Entry(entity);

                // The modification time is stamped in UTC on each attempt.
                entry.Property(nameof(EntityBase.LastModDate)).CurrentValue = DateTime.UtcNow;

                foreach (var field in updateFields.Values)
                {
                    var visible = fieldVisibility[field.Id];

                    var fieldEntry = dbContext.Entry(field);

                    // Hide is the inverse of visibility: a value of true makes Hide false.
                    fieldEntry.Property(nameof(DataFieldEntity.Hide)).CurrentValue = !visible;
                }

                await dbContext.SaveChangesAsync();
            });

            // Runs only after the retried save has finished.
            CommitTransactionIfCan(dbContext);
        }
    }
}
