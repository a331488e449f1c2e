/*
 * Reports whether a data field is still referenced by other configuration objects, such as combos,
 * trees, lists, checks, alerts, workflows, templates, formulas, controls, views, combined views
 * and strategy charts. Each private check queries one entity set with AsNoTracking. It returns a
 * localized message naming the first referencing object it finds, or string.Empty when there is
 * none. Most checks find the field by searching the object's ReferenceFields text for the id
 * wrapped in commas, so the database does the filtering and only names or ids are loaded. Some
 * checks narrow the search to the given sheet, while others ignore the sheet argument. The
 * workflow, template and strategy checks chain two or three queries to reach a named parent
 * object.
 */
using System;
using System.Collections.Generic;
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
        /// The comma-wrapped pattern matches only whole ids. With ReferenceFields ",3,12,45,",
        /// field 12 matches ",12,", while a stored ",112," does not. ValueFieldId and SortFieldId
        /// are compared exactly.
        /// </summary>
        private async Task<string> CheckReferenceInComboSpecification(DataSheetEntity sheet, DataFieldEntity field)
        {
            // A combo uses the field as its value or sort column, or in its filter.
            var entity = await CurrentContext.Set<DataSpecComboEntity>().AsNoTracking()
                .Where(e => e.ValueFieldId == field.Id || e.SortFieldId == field.Id || e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => new DataSpecComboEntity {Id = e.Id, Name = e.Name})
                .FirstOrDefaultAsync();

            if (entity != null)
            {
                // CoreString.Combo fills the kind slot of the CheckFieldReference message,
                // followed by the object name and then the field name; the other single-object
                // checks follow the same pattern.
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Combo, entity.Name, field.Name);
            }

            // An empty string is the no-reference result, and each check in this file uses it the
            // same way.
            return string.Empty;
        }

        private async Task<string> CheckReferenceInTreeSpecification(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Trees are searched across all sheets. With no ordering, the database decides which
            // matching tree is reported when several refer to the field.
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

        /// <summary>
        /// Selecting only Name makes null the no-match signal that the following test checks.
        /// </summary>
        private async Task<string> CheckReferenceInListSpecification(DataSheetEntity sheet, DataFieldEntity field)
        {
            // The message names the list specification whose query refers to the field.
            var listFields = await CurrentContext.Set<DataSpecListEntity>().AsNoTracking()
                .Where(e => e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => e.Name)
                .FirstOrDefaultAsync();

            if (listFields != null)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.List, listFields, field.Name);
            }

            return string.Empty;
        }

        private async Task<string> CheckReferenceInCheckSpecification(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Like the list check, this one projects straight to Name, so a null result means no
            // check specification matched.
            var checkFields = await CurrentContext.Set<DataSpecCheckEntity>().AsNoTracking()
                .Where(e => e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => e.Name)
                .FirstOrDefaultAsync();

            if (checkFields != null)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Check, checkFields, field.Name);
            }

            return string.Empty;
        }

        /// <summary>
        /// The Any subquery lets an alert qualify only if at least one of its sources points at
        /// this sheet's Id. Alerts tied only to other sheets are not reported.
        /// </summary>
        private async Task<string> CheckReferenceInAlert(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Alerts are scoped to this sheet through their sources (WarningSourceEntity.TableId). The
            // projection loads only Id and Name, and AsNoTracking keeps the read out of the change
            // tracker.
            var entity = await CurrentContext.Set<WarningEntity>().AsNoTracking()
                .Where(e => CurrentContext.Set<WarningSourceEntity>().Any(s => s.Owner == e.Id && s.TableId == sheet.Id) && e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => new WarningEntity {Id = e.Id, Name = e.Name})
                .FirstOrDefaultAsync();

            if (entity != null)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Warning, entity.Name, field.Name);
            }

            return string.Empty;
        }

        /// <summary>
        /// Each id column is wrapped in commas before the LIKE, so the first and last ids match
        /// too. OperAreaId "12,45" becomes ",12,45,", which matches "%,12,%".
        /// </summary>
        private async Task<string> CheckReferenceInWorkflow(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Activities list the fields they edit, show or note as comma-separated ids.
            var owner = await CurrentContext.Set<WorkFlowActivityEntity>().AsNoTracking()
                .Where(e => EF.Functions.Like("," + e.OperAreaId + ",", $"%,{field.Id},%") || EF.Functions.Like("," + e.ViewAreaId + ",", $"%,{field.Id},%") || EF.Functions.Like("," + e.NoteAreaId + ",", $"%,{field.Id},%"))
                .Select(e => e.Owner)
                .FirstOrDefaultAsync();
            // An Owner of 0 is the default FirstOrDefaultAsync yields when no activity matches. In
            // that case the workflow query is skipped and entity stays null.
            var entity = owner == 0 ? null : await CurrentContext.Set<WorkFlowEntity>().AsNoTracking()
                .Where(e => e.Id == owner)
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
            // This first lookup gates the check: when no template field specification has an Id
            // equal to the field's id, the method returns before searching references.
            var template = await CurrentContext.Set<TemplateFieldSpecEntity>().AsNoTracking()
                .Where(e => e.Id == field.Id)
                .Select(e => new TemplateFieldSpecEntity {TableId = e.TableId, TemplateId = e.TemplateId})
                .FirstOrDefaultAsync();

            if (template == null) return string.Empty;

            // This second lookup finds a field specification that refers to the field, and its
            // template supplies the name used in the message.
            var entity = await CurrentContext.Set<TemplateFieldSpecEntity>().AsNoTracking()
                .Where(e => e.ReferenceFields.Contains($",{field.Id},"))
                .FirstOrDefaultAsync();

            // The second lookup loads the whole matching specification, and only its TemplateId is
            // used afterwards.
            if (entity != null)
            {
                // This third query turns that TemplateId into the template name shown in the
                // message.
                var name = await CurrentContext.Set<TemplateEntity>().AsNoTracking()
                    .Where(e => e.Id == entity.TemplateId)
                    .Select(e => e.Name)
                    .FirstOrDefaultAsync();

                // CoreString.TemplateFieldDataSpec labels the object kind in the message.
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.TemplateFieldDataSpec, name, field.Name);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns one message listing every matching formula name. For example, formulas A and B
        /// give "A、B" in the object slot.
        /// </summary>
        private async Task<string> CheckReferenceInQueryFormula(DataSheetEntity sheet, DataFieldEntity field)
        {
            // The null test keeps formulas without references out of the Contains match.
            var fieldList = await CurrentContext.Set<QueryFormulaEntity>().AsNoTracking()
                .Where(e => e.ReferenceFields != null && e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => e.Name)
                .ToListAsync();

            // Unlike the other checks, this one gathers every referencing formula, and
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

        /// <summary>
        /// Joins names with the "、" separator. An empty input would give an empty string, which the
        /// caller avoids by testing Count first.
        /// </summary>
        private static string BuildFieldNameString(IEnumerable<string> names) => string.Join("、", names);

        private async Task<string> CheckReferenceInWriteFormula(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Only write formulas whose Owner is this sheet's Id are considered.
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

        /// <summary>
        /// Unlike the other sheet-scoped checks, this one filters on sheet.Owner rather than
        /// sheet.Id.
        /// </summary>
        private async Task<string> CheckReferenceInControlConstraint(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Control constraints belong to the sheet's template and list the fields they use.
            var entity = await CurrentContext.Set<ControlEntity>().AsNoTracking()
                .Where(e => e.Owner == sheet.Owner && e.ReferenceFields.Contains($",{field.Id},"))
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
            // Only views whose Owner is this sheet's Id are searched.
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
            // ViewCombineEntity keeps no owner column; the field's id alone names it in ReferenceFields.
            var entity = await CurrentContext.Set<ViewCombineEntity>().AsNoTracking()
                .Where(e => e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => new ViewCombineEntity {Id = e.Id, Name = e.Name})
                .FirstOrDefaultAsync();

            if (entity != null)
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.CombineView, entity.Name, field.Name);
            }

            return string.Empty;
        }

        /// <summary>
        /// Follows three links. A chart source that references the field gives its chart's id in
        /// Owner. The chart gives its strategy's id in its own Owner, and the strategy supplies the
        /// name that leads the message.
        /// </summary>
        private async Task<string> CheckReferenceInStrategy(DataSheetEntity sheet, DataFieldEntity field)
        {
            var owner = await CurrentContext.Set<StrategyChartSourceEntity>().AsNoTracking()
                .Where(e => e.ReferenceFields.Contains($",{field.Id},"))
                .Select(e => e.Owner)
                .FirstOrDefaultAsync();

            // Zero is the default when no chart source matches, so the chart and strategy queries
            // are skipped.
            if (owner == 0)
            {
                return string.Empty;
            }

            // Owner is projected alongside Name because the strategy lookup needs it.
            var chart = await CurrentContext.Set<StrategyChartEntity>().AsNoTracking()
                .Where(e => e.Id == owner)
                .Select(e => new StrategyChartEntity {Id = e.Id, Owner = e.Owner, Name = e.Name})
                .FirstOrDefaultAsync();

            var name = await CurrentContext.Set<StrategyEntity>().AsNoTracking()
                .Where(e => e.Id == chart.Owner)
                .Select(e => e.Name)
                .FirstOrDefaultAsync();

            // This message uses TemplateCheckFieldReference with five arguments:
            // CoreString.TemplateFieldDataSpec, the strategy name, CoreString.Chart, the chart
            // name and the field name. The other checks use the three-value CheckFieldReference
            // form.
            return _localizer.GetString(LoggingEvents.TemplateCheckFieldReference, CoreString.TemplateFieldDataSpec,
                name, CoreString.Chart, chart.Name, field.Name);
        }
    }
}
