/*
 * Queues an update of a template's settings and of the Hide flags of its fields in the shared
 * context, without saving. The template's columns are marked modified first. Its type-0 sheets are
 * then joined to their fields to build a lookup by NormalizedId. The caller's visibility map then
 * sets Hide on each matching field.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, Renvevio.Interfaces.ITemplateRepository, Renvevio.Interfaces.IRepositoryBase
    {
        #region Public Methods

        public async Task ToggleFieldVisibilityAsync(TemplateEntity entity, IReadOnlyDictionary<int, bool> fieldVisibility)
        {
            var dbContext = DbContextProvider.Context;
            var entry = dbContext.Entry(entity);
            // Flags each listed column so that a later save writes the entity's current values for
            // it.
            entry.Property(e => e.Owner).IsModified = true;
            entry.Property(e => e.Name).IsModified = true;
            entry.Property(e => e.Type).IsModified = true;
            entry.Property(e => e.State).IsModified = true;
            entry.Property(e => e.AddRow).IsModified = true;
            entry.Property(e => e.DelRow).IsModified = true;
            entry.Property(e => e.WorkMode).IsModified = true;
            entry.Property(e => e.AddMode).IsModified = true;
            entry.Property(e => e.ViewMode).IsModified = true;
            entry.Property(e => e.EditMode).IsModified = true;
            entry.Property(e => e.DisplayMode).IsModified = true;
            entry.Property(e => e.Zero).IsModified = true;
            entry.Property(e => e.Hide).IsModified = true;
            entry.Property(e => e.StrategyId).IsModified = true;
            entry.Property(e => e.ScrollBar).IsModified = true;
            entry.Property(e => e.PdfOption).IsModified = true;
            entry.Property(e => e.UploadMode).IsModified = true;
            entry.Property(e => e.Version).IsModified = true;
            entry.Property(e => e.EnterOption).IsModified = true;

            var sheetType = 0;
            // Projects only Id, NormalizedId and Hide into new field objects. Fields with
            // NormalizedId 0 or below are left out. ToDictionaryAsync throws if two fields share a
            // NormalizedId.
            var fields = await EntityQuery<DataSheetEntity>(false)
                .Join(EntityQuery<DataFieldEntity>(true).IgnoreQueryFilters(), t => t.Id, f => f.Owner, (t, f) => new { t, f })
                .Where(h => h.t.Owner == entity.Id && h.t.Type == sheetType && h.f.NormalizedId > 0)
                .Select(h => new DataFieldEntity()
                {
                    Id = h.f.Id,
                    NormalizedId = h.f.NormalizedId,
                    Hide = h.f.Hide
                })
                .ToDictionaryAsync(e => e.NormalizedId, e => e);

            foreach (var fv in fieldVisibility)
            {
                // Keys with no matching field are skipped.
                if (!fields.TryGetValue(fv.Key, out var f)) { continue; }

                // A true value means visible, so Hide is its inverse: an entry {7: true} sets Hide
                // to false on the field whose NormalizedId is 7. Only Hide is flagged, so the
                // other projected properties are not written.
                f.Hide = !fv.Value;
                dbContext.Entry(f).Property(e => e.Hide).IsModified = true;
            }

            await Task.CompletedTask;
        }
        #endregion
    }
}
