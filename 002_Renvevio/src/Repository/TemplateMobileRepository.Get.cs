/*
 * Loads a template, copies it into a mobile template entity and, for type 1 only, attaches its
 * sheets and its mobile styles, layouts and fields. Styles, layouts and fields each come from one
 * untracked query keyed on the ids of the level above. They are then joined to their owners in
 * memory. The history style is split out from the reports.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Repository
{
    public partial class TemplateMobileRepository
    {
        /// <summary>
        /// The template with its mobile settings. Type 1 adds the sheets with their fields and the
        /// mobile styles of the sheets: the history style, and the others as reports, each with
        /// its layouts and their fields. Null when the template does not exist.
        /// </summary>
        public async Task<TemplateMobileEntity> GetTemplateMobileAsync(int id, int type, bool tracking = false)
        {
            var template = await EntityQuery<TemplateEntity>(tracking).Where(e => e.Id == id).FirstOrDefaultAsync();
            if (template == null)
            {
                return null;
            }

            var entity = new TemplateMobileEntity();
            // Each readable, writable, non-indexed property of TemplateEntity is copied by
            // reflection. SetValue only accepts the target because TemplateMobileEntity is a
            // TemplateEntity.
            foreach (var property in typeof(TemplateEntity).GetProperties().Where(e => e.CanRead && e.CanWrite && e.GetIndexParameters().Length == 0))
            {
                property.SetValue(entity, property.GetValue(template));
            }
            // Any type other than 1 returns only the copied template values, with no children,
            // history or reports.
            if (type != 1)
            {
                return entity;
            }

            entity.Children = await GetTemplateSheetAndFieldsAsync(e => e.Owner == id);
            // These sheet ids key the style query. A template with no sheets gives an empty list,
            // and every later list is then empty too.
            var tableIds = entity.Children.Select(e => e.Id).ToList();

            var styles = await CurrentContext.Set<TemplateMobileStyleEntity>().AsNoTracking()
                .Where(e => tableIds.Contains(e.Owner)).ToListAsync();
            var styleIds = styles.Select(e => e.Id).ToList();
            var layouts = await CurrentContext.Set<TemplateMobileLayoutEntity>().AsNoTracking()
                .Where(e => styleIds.Contains(e.Owner)).OrderBy(e => e.Id).ToListAsync();
            var layoutIds = layouts.Select(e => e.Id).ToList();
            var fields = await CurrentContext.Set<TemplateMobileFieldEntity>().AsNoTracking()
                .Where(e => layoutIds.Contains(e.Owner)).OrderBy(e => e.Id).ToListAsync();

            // Layouts and fields were fetched in Id order, so each owner's list keeps that order.
            // A layout or style with nothing under it gets an empty list, not null.
            foreach (var layout in layouts)
            {
                layout.Fields = fields.Where(e => e.Owner == layout.Id).ToList();
            }
            foreach (var style in styles)
            {
                style.Layouts = layouts.Where(e => e.Owner == style.Id).ToList();
            }

            // With no history style, History is null. No style equals null, so every style then
            // becomes a report.
            entity.History = styles.FirstOrDefault(e => e.Type == (int)MobileStyleType.History);
            entity.Reports = styles.Where(e => e != entity.History).ToList();
            return entity;
        }
    }
}
