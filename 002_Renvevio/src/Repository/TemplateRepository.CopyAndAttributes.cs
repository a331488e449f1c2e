using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        /// <summary>
        /// The copy of the template with its sheets, fields and formulas stands in CopyAsync.
        /// </summary>
        public Task<TemplateEntity> CopyTemplate(int id, int creator, ITemplateBuilder builder)
        {
            return CopyAsync(id, creator);
        }

        /// <summary>
        /// The attribute update stages the settings and field visibility as ToggleFieldVisibilityAsync does.
        /// </summary>
        public Task UpdateTemplateAttribute(TemplateEntity entity, IReadOnlyDictionary<int, bool> fieldVisibility)
        {
            return ToggleFieldVisibilityAsync(entity, fieldVisibility);
        }

        /// <summary>
        /// The template's main settings with one of its sheets and that sheet's fields; null when
        /// the template does not exist.
        /// </summary>
        public async Task<dynamic> GetFormAttributeAsync(int templateId, int id)
        {
            var template = await EntityQuery<TemplateEntity>(false).Where(e => e.Id == templateId).FirstOrDefaultAsync();
            if (template == null)
            {
                return null;
            }
            var sheet = await EntityQuery<DataSheetEntity>(false).Where(e => e.Owner == templateId && e.Id == id).FirstOrDefaultAsync();
            IList<DataFieldEntity> fields = sheet == null
                ? new List<DataFieldEntity>()
                : await EntityQuery<DataFieldEntity>(false).Where(e => e.Owner == sheet.Id).OrderBy(e => e.Seq).ToListAsync();
            return new
            {
                template.Id,
                template.Name,
                template.Type,
                template.State,
                Sheet = sheet,
                Fields = fields
            };
        }
    }
}
