using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;

// ReSharper disable once CheckNamespace
namespace Renvevio.Repository
{
    public partial class DataFieldRepository : RepositoryBase, IDataFieldRepository
    {
        /// <summary>
        /// Returns a localized message naming the first tree specification that references the
        /// field, or an empty string when there is none. The other checks in this file follow the
        /// same rule.
        /// </summary>
        private async Task<string> CheckReferenceInTreeSpecification(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Each reference list is stored with a comma before and after every id, so searching
            // for ",12," matches id 12 in ",5,12,30," but not in ",112,". Tree specifications are
            // not filtered by sheet, so any tree in any sheet that references this field id
            // counts.
            var entity = await CurrentContext.Set<DataSpecTreeEntity>().AsNoTracking()
                .Where(e => e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => new DataSpecTreeEntity {Id = e.Id, Name = e.Name})
                .FirstOrDefaultAsync();

            if (entity != null)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Tree, entity.Name, field.Name);
            }

            return string.Empty;
        }

        private async Task<string> CheckReferenceInListSpecification(DataSheetEntity sheet, DataFieldEntity field)
        {
            // List specifications link to the field by physical table and column name, not by id.
            // A rename of either one changes which rows match.
            var fieldSpec = await CurrentContext.Set<DataFieldSpecEntity>().AsNoTracking()
                .Where(e => e.TableName == sheet.TableName && e.FieldName == field.Column &&
                            e.SpecType == SpecificationType.ListSpecification)
                .Select(e => new DataFieldSpecEntity {Id = e.Id, Name = e.Name, SpecId = e.SpecId})
                .FirstOrDefaultAsync();

            if (fieldSpec != null)
            {
                // The message names the list specification itself, found through the SpecId of the
                // field spec row.
                var listFields = await CurrentContext.Set<DataSpecListFieldEntity>().AsNoTracking()
                    .Where(e => e.Id == fieldSpec.SpecId)
                    .Select(e => e.Name)
                    .FirstOrDefaultAsync();

                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.List, listFields, field.Name);
            }

            return string.Empty;
        }

        private async Task<string> CheckReferenceInCheckSpecification(DataSheetEntity sheet, DataFieldEntity field)
        {
            var fieldSpec = await CurrentContext.Set<DataFieldSpecEntity>().AsNoTracking()
                .Where(e => e.TableName == sheet.TableName && e.FieldName == field.Column &&
                            e.SpecType == SpecificationType.CheckSpecification)
                .FirstOrDefaultAsync();

            if (fieldSpec != null)
            {
                var checkFields = await CurrentContext.Set<DataSpecCheckFieldEntity>().AsNoTracking()
                    .Where(e => e.Id == fieldSpec.SpecId)
                    .Select(e => e.Name)
                    .FirstOrDefaultAsync();

                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Check, checkFields, field.Name);
            }

            return string.Empty;
        }

        private async Task<string> CheckReferenceInAlert(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Alerts are scoped to this sheet through Owner, which holds the sheet id. The
            // projection loads only Id and Name, and AsNoTracking keeps the read out of the change
            // tracker.
            var entity = await CurrentContext.Set<WarningEntity>().AsNoTracking()
                .Where(e => e.Owner == sheet.Id && e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => new WarningEntity {Id = e.Id, Name = e.Name})
                .FirstOrDefaultAsync();

            if (entity != null)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Warning, entity.Name, field.Name);
            }

            return string.Empty;
        }

        private async Task<string> CheckReferenceInWorkflow(DataSheetEntity sheet, DataFieldEntity field)
        {
            var entity = await CurrentContext.Set<WorkFlowEntity>().AsNoTracking()
                .Where(e => e.Owner == sheet.Id && e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => new WorkFlowEntity {Id = e.Id, Name = e.Name})
                .FirstOrDefaultAsync();

            if (entity != null)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.WorkFlow, entity.Name, field.Name);
            }

            return string.Empty;
        }

        private async Task<string> CheckReferenceInTemplate(DataSheetEntity sheet, DataFieldEntity field)
        {
            var template = await CurrentContext.Set<TemplateFieldSpecEntity>().AsNoTracking()
                .Where(e => e.Id == field.Id)
                .Select(e => new TemplateFieldSpecEntity {TableId = e.TableId, TemplateId = e.TemplateId})
                .FirstOrDefaultAsync();

            // Only when some template spec points at this field id does the check go on to match
            // by sheet table name and column name.
            if (template == null) return string.Empty;

            // This second lookup matches by physical names, and the report it finds supplies the
            // name used in the message.
            var entity = await CurrentContext.Set<TemplateFieldSpecEntity>().AsNoTracking()
                .Where(e => e.DataSheetName == sheet.TableName && e.FieldName == field.Column)
                .FirstOrDefaultAsync();

            if (entity != null)
            {
                var name = await CurrentContext.Set<DataReportEntity>().AsNoTracking()
                    .Where(e => e.Id == entity.ReportId)
                    .Select(e => e.Name)
                    .FirstOrDefaultAsync();

                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.TemplateFieldDataSpec, name, field.Name);
            }

            return string.Empty;
        }

        private async Task<string> CheckReferenceInQueryFormula(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Query formulas live on other fields of the same computed sheet. The null test keeps
            // fields without formulas out of the Contains match.
            var fieldList = await CurrentContext.Set<DataFieldEntity>().AsNoTracking()
                .Where(e => e.CalDataSheetName == sheet.TableName && e.ReferenceFormulaFields != null
                                                                    && e.ReferenceFormulaFields.Contains($",{field.Id},"))
                .Select(e => new DataFieldEntity {Id = e.Id, Name = e.Name})
                .ToListAsync();

            // Unlike the other checks, this one gathers every referencing field, and
            // BuildFieldNameString joins all their names into the message.
            if (fieldList.Count > 0)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.QueryFormula,
                    BuildFieldNameString(fieldList), field.Name);
            }
            else
            {
                return string.Empty;
            }
        }

        private async Task<string> CheckReferenceInWriteFormula(DataSheetEntity sheet, DataFieldEntity field)
        {
            var formulaEntity = await CurrentContext.Set<WriteFormulaEntity>().AsNoTracking()
                .Where(e => e.Owner == sheet.Id && e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => new WriteFormulaEntity {Id = e.Id, Name = e.Name})
                .FirstOrDefaultAsync();

            if (formulaEntity != null)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.WriteFormula, formulaEntity.Name, field.Name);
            }

            return string.Empty;
        }

        private async Task<string> CheckReferenceInControlConstraint(DataSheetEntity sheet, DataFieldEntity field)
        {
            // For control constraints, Owner holds the table name rather than the sheet id. A
            // constraint counts as a user when it lists the field id or the physical column name,
            // so both lists have to be searched.
            var entity = await CurrentContext.Set<ControlEntity>().AsNoTracking()
                .Where(e => e.Owner == sheet.TableName && (e.ReferenceFields.Contains($",{field.Id},") ||
                                                             e.ReferenceColumns.Contains($",{field.Column},")))
                .Select(e => new ControlEntity {Id = e.Id, Name = e.Name})
                .FirstOrDefaultAsync();

            if (entity != null)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Control, entity.Name, field.Name);
            }

            return string.Empty;
        }

        private async Task<string> CheckReferenceInDataView(DataSheetEntity sheet, DataFieldEntity field)
        {
            var entity = await CurrentContext.Set<ViewEntity>().AsNoTracking()
                .Where(e => e.Owner == sheet.Id && e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => new ViewEntity {Id = e.Id, Name = e.Name})
                .FirstOrDefaultAsync();

            if (entity != null)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.View, entity.Name, field.Name);
            }

            return string.Empty;
        }

        private async Task<string> CheckReferenceInDataViewUnion(DataSheetEntity sheet, DataFieldEntity field)
        {
            var entity = await CurrentContext.Set<ViewCombineEntity>().AsNoTracking()
                .Where(e => e.Owner == sheet.Id && e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => new ViewCombineEntity {Id = e.Id, Name = e.Name})
                .FirstOrDefaultAsync();

            if (entity != null)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.CombineView, entity.Name, field.Name);
            }

            return string.Empty;
        }

        private async Task<string> CheckReferenceInStrategy(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Strategy chart sources are not filtered by sheet. Owner here is the id of the chart
            // that holds the source.
            var owner = await CurrentContext.Set<StrategyChartSourceEntity>().AsNoTracking()
                .Where(e => e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => e.Owner)
                .FirstOrDefaultAsync();

            // FirstOrDefaultAsync returns 0 for the numeric Owner when no source references the
            // field, so 0 means there is no reference.
            if (owner == 0)
            {
                return string.Empty;
            }

            // The lookup walks from the source to its chart, then from the chart to its strategy.
            // The message names both the strategy and the chart.
            var chart = await CurrentContext.Set<StrategyChartEntity>().AsNoTracking()
                .Where(e => e.Id == owner)
                .Select(e => new StrategyChartEntity {Id = e.Id, Owner = e.Owner, Name = e.Name})
                .FirstOrDefaultAsync();

            var name = await CurrentContext.Set<StrategyEntity>().AsNoTracking()
                .Where(e => e.Id == chart.Owner)
                .Select(e => e.Name)
                .FirstOrDefaultAsync();

            // This check uses a separate message format that takes the strategy name, the chart
            // label and the chart name together.
            return _localizer.GetString(LoggingEvents.TemplateCheckFieldReference, CoreString.TemplateFieldDataSpec,
                name, CoreString.Chart, chart.Name, field.Name);
        }
    }
}
