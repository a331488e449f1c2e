/*
 * Maps entity CLR types to integer generator identities and, for some of those types, to async
 * functions that find the highest id already stored across a group of related tables. FindMapping
 * turns an entity type into the int value of its GeneratorIdentity member and throws when the type
 * is not listed. FindMaxHandle returns the matching max-id function, or null. Each max-id function
 * reads the first table's largest Id, then asks each further table only for ids above the running
 * maximum, so one call yields a single ceiling for every table in the group. Both lookup tables
 * are static, built once, and only read afterwards.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    /// <summary>
    /// Holds no instance state, so every instance returns the same answers from the two static
    /// dictionaries.
    /// </summary>
    public class EntityValueGeneratorMappingSource : IEntityValueGeneratorMappingSource
    {
        /// <summary>
        /// Keys are matched by exact Type equality, so a subclass or a runtime proxy type of a
        /// listed entity finds no entry. Some identities are deliberately shared:
        /// DataSpecCheckEntity and DataSpecComboEntity both map to CheckSpecification, and
        /// InformationEntity and TemplateLabelEntity both map to TemplateLabel, matching the shared
        /// ceiling functions in recoveryHandle.
        /// </summary>
        private static readonly IReadOnlyDictionary<Type, GeneratorIdentity> mappingDictionary = new Dictionary<Type, GeneratorIdentity>
        {
            [typeof(SmallFileEntity)] = GeneratorIdentity.SmallFile,
            [typeof(LargeFileEntity)] = GeneratorIdentity.LargeFile,
            [typeof(IdentityUserClaimEntity)] = GeneratorIdentity.Identity,
            [typeof(MutableNameEntity)] = GeneratorIdentity.MutableName,
            [typeof(EmailEntity)] = GeneratorIdentity.Email,
            [typeof(CommandEntity)] = GeneratorIdentity.Command,
            [typeof(LoginProviderEntity)] = GeneratorIdentity.LoginProvider,


            [typeof(UserEntity)] = GeneratorIdentity.User,
            [typeof(UserAttributeEntity)] = GeneratorIdentity.UserAttribute,
            [typeof(RoleEntity)] = GeneratorIdentity.Role,
            [typeof(DepartmentEntity)] = GeneratorIdentity.Organization,
            [typeof(UserOrgEntity)] = GeneratorIdentity.UserOrganization,
            [typeof(PermissionEntity)] = GeneratorIdentity.Permission,
            [typeof(UserPermissionEntity)] = GeneratorIdentity.UserPermission,

            [typeof(DataSpecSummaryEntity)] = GeneratorIdentity.DataSpecification,
            [typeof(DataSpecCheckEntity)] = GeneratorIdentity.CheckSpecification,
            [typeof(DataSpecComboEntity)] = GeneratorIdentity.CheckSpecification,
            [typeof(DataSpecListEntity)] = GeneratorIdentity.ListSpecification,
            [typeof(DataSpecSerialEntity)] = GeneratorIdentity.SerialSpecification,
            [typeof(DataSpecSwitchEntity)] = GeneratorIdentity.SwitchSpecification,
            [typeof(DataSpecTreeEntity)] = GeneratorIdentity.TreeSpecification,

            [typeof(TemplateEntity)] = GeneratorIdentity.Template,
            [typeof(TemplatePermissionEntity)] = GeneratorIdentity.TemplatePermission,
            [typeof(DataSheetEntity)] = GeneratorIdentity.TemplateTable,
            [typeof(DataFieldEntity)] = GeneratorIdentity.TemplateField,
            [typeof(DataFieldConditionEntity)] = GeneratorIdentity.TemplateFieldCondition,
            [typeof(ClassificationEntity)] = GeneratorIdentity.TemplateClassification,
            [typeof(TemplateConnectEntity)] = GeneratorIdentity.TemplateConnect,

            [typeof(QueryFormulaEntity)] = GeneratorIdentity.QueryFormula,

            [typeof(WriteFormulaEntity)] = GeneratorIdentity.WriteFormula,

            [typeof(StoredProcedureEntity)] = GeneratorIdentity.StoredProcedure,

            [typeof(ControlEntity)] = GeneratorIdentity.Control,

            [typeof(WarningEntity)] = GeneratorIdentity.Warning,

            [typeof(TemplateHyperLinkEntity)] = GeneratorIdentity.HyperLink,
            [typeof(TemplateHyperLinkRelationEntity)] = GeneratorIdentity.HyperLinkRelation,

            [typeof(TemplateActionEntity)] = GeneratorIdentity.TemplateAction,
            [typeof(TemplateCodeEntity)] = GeneratorIdentity.TemplateCode,
            [typeof(TemplateStyleActionEntity)] = GeneratorIdentity.TemplateStyle,
            [typeof(InformationEntity)] = GeneratorIdentity.TemplateLabel,

            [typeof(TemplateLabelEntity)] = GeneratorIdentity.TemplateLabel,
            [typeof(TemplateEmailEntity)] = GeneratorIdentity.TemplateEmail,
            [typeof(TemplateMobileStyleEntity)] = GeneratorIdentity.TemplateMobileStyle,


            [typeof(WorkFlowEntity)] = GeneratorIdentity.Workflow,
            [typeof(WorkFlowPermissionEntity)] = GeneratorIdentity.WorkflowPermission,

            [typeof(ViewEntity)] = GeneratorIdentity.NormalView,
            [typeof(ViewFieldEntity)] = GeneratorIdentity.NormalViewField,
            [typeof(ViewSourceEntity)] = GeneratorIdentity.NormalViewSource,
            [typeof(ViewSourceRelationEntity)] = GeneratorIdentity.NormalViewRelation,
            [typeof(ViewCombineFieldEntity)] = GeneratorIdentity.UnionViewField,
            [typeof(ViewCombineSourceEntity)] = GeneratorIdentity.UnionViewSource,

            [typeof(LinkedServerEntity)] = GeneratorIdentity.LinkServer,

            [typeof(StrategyEntity)] = GeneratorIdentity.Strategy,

            [typeof(CategoryEntity)] = GeneratorIdentity.Category,

            [typeof(CronJobEntity)] = GeneratorIdentity.CronJob,
            [typeof(CronJobLogEntity)] = GeneratorIdentity.CronJobLog

        };

        /// <summary>
        /// Covers only a subset of the mapped types; types such as UserEntity,
        /// TemplatePermissionEntity or CronJobLogEntity have no entry and get null from
        /// FindMaxHandle. Types that share a generator identity also share one function here, so
        /// asking with either type computes the same ceiling. The static methods are referenced as
        /// method groups, which is valid even though they are declared further down.
        /// </summary>
        private static readonly IReadOnlyDictionary<Type, Func<DbContext, Task<int>>> recoveryHandle = new Dictionary<Type, Func<DbContext, Task<int>>>
        {
            [typeof(TemplateEntity)] = TemplateMaxSeq,
            [typeof(WorkFlowEntity)] = WorkflowMaxSeq,
            [typeof(ControlEntity)] = ControlMaxSeq,
            [typeof(DataSpecSerialEntity)] = SerialSpecificationMaxSeq,
            [typeof(DataSpecListEntity)] = ListSpecificationMaxSeq,
            [typeof(DataSpecComboEntity)] = DropSpecificationMaxSeq,
            [typeof(DataSpecCheckEntity)] = DropSpecificationMaxSeq,
            [typeof(LinkedServerEntity)] = LinkServerMaxSeq,

            [typeof(QueryFormulaEntity)] = QueryFormulaMaxSeq,
            [typeof(WriteFormulaEntity)] = WriteFormulaMaxSeq,
            [typeof(StoredProcedureEntity)] = StoredProcedureMaxSeq,
            [typeof(TemplateConnectEntity)] = TemplateConnectMaxSeq,

            [typeof(WarningEntity)] = WarningMaxSeq,
            [typeof(TemplateHyperLinkEntity)] = TemplateLinkMaxSeq,
            [typeof(TemplateActionEntity)] = TemplateActionMaxSeq,
            [typeof(DataSpecTreeEntity)] = TreeSpecificationMaxSeq,
            [typeof(TemplateCodeEntity)] = TemplateCodeMaxSeq,

            [typeof(StrategyEntity)] = StrategyMaxSeq,

            [typeof(InformationEntity)] = InformationMaxSeq,
            [typeof(TemplateLabelEntity)] = InformationMaxSeq,

            [typeof(TemplateMobileStyleEntity)] = TemplateMobileMaxSeq,

            [typeof(ClassificationEntity)] = TemplateClassificationMaxSeq,

            [typeof(CronJobEntity)] = CronJobMaxSeq,

            [typeof(ViewEntity)] = ViewMaxSeq,
        };

        /// <summary>
        /// Example: typeof(DataSpecComboEntity) and typeof(DataSpecCheckEntity) both return
        /// (int)GeneratorIdentity.CheckSpecification. A null type makes the dictionary lookup throw
        /// ArgumentNullException before the explicit check runs.
        /// </summary>
        public int FindMapping(Type type)
        {
            if (!mappingDictionary.TryGetValue(type, out var generator))
            {
                // Unmapped types are treated as a configuration error, unlike FindMaxHandle, which
                // quietly returns null.
                throw new ArgumentOutOfRangeException($"Type {type} not found in mapping configuration.");
            }

            return (int)generator;
        }

        /// <summary>
        /// Callers must check for null, because unmapped types produce no handler and no exception.
        /// The returned delegate is not run here; the caller supplies the DbContext and awaits it.
        /// </summary>
        public Func<DbContext, Task<int>> FindMaxHandle(Type type)
        {
            // The bool result is ignored because on a miss the out variable is left at its
            // default, null, which is exactly what gets returned.
            recoveryHandle.TryGetValue(type, out var handler);

            return handler;
        }

        /// <summary>
        /// Gives the id ceiling shared by controls, control sources and control source relations.
        /// </summary>
        private static async Task<int> ControlMaxSeq(DbContext context)
        {
            // Projecting to int? makes MaxAsync return null on an empty table instead of throwing,
            // and the following ?? 0 turns that into a starting value of 0.
            var count1 = await context.Set<ControlEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            // Filtering on Id > max cannot change the result, since only larger ids could raise
            // it, but it may let the database read fewer rows. The lambda captures the variable
            // max, so each query uses its value at the moment that query runs. Example: controls
            // max 40, sources max 55, relations max 50 gives 40, then 55, then no row above 55, so
            // null keeps 55.
            var count2 = await context.Set<ControlSourceEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<ControlSourceRelationEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);

            return max;
        }

        /// <summary>
        /// Same running-maximum pattern over four warning tables; if all are empty the result is 0.
        /// </summary>
        private static async Task<int> WarningMaxSeq(DbContext context)
        {
            var count1 = await context.Set<WarningEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<WarningFieldEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<WarningSourceEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);
            var count4 = await context.Set<WarningSourceRelationEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count4 ?? 0);

            return max;
        }

        /// <summary>
        /// Two-table version of the pattern for serial specifications and their rules.
        /// </summary>
        private static async Task<int> SerialSpecificationMaxSeq(DbContext context)
        {
            var count1 = await context.Set<DataSpecSerialEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<DataSpecSerialRuleEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);

            return max;
        }

        /// <summary>
        /// Four-table ceiling for list specifications, their fields, sources and relations.
        /// </summary>
        private static async Task<int> ListSpecificationMaxSeq(DbContext context)
        {

            var count1 = await context.Set<DataSpecListEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<DataSpecListFieldEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<DataSpecListSourceEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);
            var count4 = await context.Set<DataSpecListRelationEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count4 ?? 0);

            return max;
        }
        /// <summary>
        /// Combo specifications and their nodes share one id range with check specifications and
        /// their nodes.
        /// </summary>
        private static async Task<int> DropSpecificationMaxSeq(DbContext context)
        {
            var count1 = await context.Set<DataSpecComboEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<DataSpecComboNodeEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);

            // Adds the check-specification tables so the combo and check types, which share a
            // generator identity, get one ceiling over four tables. Example: combos 10, combo
            // nodes 12, checks 15, check nodes 9 gives 12 here, 15 from the helper, and returns
            // 15.
            return Math.Max(max, await CheckSpecificationMaxSeq(context));
        }

        /// <summary>
        /// Reached only through DropSpecificationMaxSeq, which recoveryHandle also uses for
        /// DataSpecCheckEntity, so there is no separate check-only ceiling.
        /// </summary>
        private static async Task<int> CheckSpecificationMaxSeq(DbContext context)
        {
            var count1 = await context.Set<DataSpecCheckEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<DataSpecCheckNodeEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);

            return max;
        }

        /// <summary>
        /// Four-table ceiling for tree specifications, their fields, sources and relations.
        /// </summary>
        private static async Task<int> TreeSpecificationMaxSeq(DbContext context)
        {

            var count1 = await context.Set<DataSpecTreeEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<DataSpecTreeFieldEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<DataSpecTreeSourceEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);
            var count4 = await context.Set<DataSpecTreeRelationEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count4 ?? 0);

            return max;
        }

        /// <summary>
        /// The only function here that calls IgnoreQueryFilters, so template rows excluded by
        /// model-level query filters still count toward the ceiling. Starting at 0 with Id &gt; 0
        /// means ids of zero or below are ignored, and an empty table returns 0.
        /// </summary>
        private static async Task<int> TemplateMaxSeq(DbContext context)
        {
            var max = 0;
            var count3 = await context.Set<TemplateEntity>().IgnoreQueryFilters().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);

            max = Math.Max(max, count3 ?? 0);

            return max;
        }

        /// <summary>
        /// Ceiling over template connections and their nodes.
        /// </summary>
        private static async Task<int> TemplateConnectMaxSeq(DbContext context)
        {
            var count1 = await context.Set<TemplateConnectEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<TemplateConnectNodeEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);

            return max;
        }

        /// <summary>
        /// Ceiling over template hyperlinks and their nodes. TemplateHyperLinkRelationEntity has
        /// its own generator identity but is not part of this ceiling.
        /// </summary>
        private static async Task<int> TemplateLinkMaxSeq(DbContext context)
        {
            var count1 = await context.Set<TemplateHyperLinkEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<TemplateHyperLinkNodeEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);

            return max;
        }

        /// <summary>
        /// Three tables share this range, including TemplateFieldCodeEntity, which has no generator
        /// identity of its own in mappingDictionary.
        /// </summary>
        private static async Task<int> TemplateCodeMaxSeq(DbContext context)
        {

            var count1 = await context.Set<TemplateCodeEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<TemplateCodeNodeEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<TemplateFieldCodeEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);

            return max;
        }

        /// <summary>
        /// Ceiling over template actions and their nodes.
        /// </summary>
        private static async Task<int> TemplateActionMaxSeq(DbContext context)
        {
            var count1 = await context.Set<TemplateActionEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<TemplateActionNodeEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);

            return max;
        }

        /// <summary>
        /// Four-table ceiling for query formulas with their fields, sources and relations.
        /// </summary>
        private static async Task<int> QueryFormulaMaxSeq(DbContext context)
        {

            var count1 = await context.Set<QueryFormulaEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<QueryFormulaFieldEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<QueryFormulaSourceEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);
            var count4 = await context.Set<QueryFormulaRelationEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count4 ?? 0);

            return max;
        }

        /// <summary>
        /// Same four-part shape as QueryFormulaMaxSeq, applied to the write-formula tables.
        /// </summary>
        private static async Task<int> WriteFormulaMaxSeq(DbContext context)
        {

            var count1 = await context.Set<WriteFormulaEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<WriteFormulaFieldEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<WriteFormulaSourceEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);
            var count4 = await context.Set<WriteFormulaRelationEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count4 ?? 0);

            return max;
        }

        /// <summary>
        /// Ceiling over stored procedures and their parameters.
        /// </summary>
        private static async Task<int> StoredProcedureMaxSeq(DbContext context)
        {

            var count1 = await context.Set<StoredProcedureEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<StoredProcedureParamEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);

            return max;
        }

        /// <summary>
        /// Starts from 0 and filters the first table as well, so only positive ids across the four
        /// workflow tables can set the ceiling.
        /// </summary>
        private static async Task<int> WorkflowMaxSeq(DbContext context)
        {

            var max = 0;
            var count1 = await context.Set<WorkFlowEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count1 ?? 0);
            var count2 = await context.Set<WorkFlowActivityEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<WorkFlowDirectionEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);
            var count4 = await context.Set<WorkFlowDataTransferEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count4 ?? 0);

            return max;
        }

        /// <summary>
        /// Ceiling over linked servers and their object registrations.
        /// </summary>
        private static async Task<int> LinkServerMaxSeq(DbContext context)
        {
            var count1 = await context.Set<LinkedServerEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<LinkServerObjectRegistration>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);

            return max;
        }

        /// <summary>
        /// Twelve tables share the strategy id range; each query asks only for ids above the
        /// maximum found so far. Example: strategies 8, charts 30, and every later table at 30 or
        /// below gives 30.
        /// </summary>
        private static async Task<int> StrategyMaxSeq(DbContext context)
        {

            var max = 0;
            var count1 = await context.Set<StrategyEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count1 ?? 0);
            var count2 = await context.Set<StrategyChartEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<StrategyChartSourceEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);
            var count4 = await context.Set<StrategyChartSourceFieldEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count4 ?? 0);
            var count5 = await context.Set<StrategyChartSourceTableEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count5 ?? 0);
            var count6 = await context.Set<StrategyChartSourceRelationEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count6 ?? 0);
            var count7 = await context.Set<StrategyChartSourceSortOrderEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count7 ?? 0);
            var count8 = await context.Set<StrategyDataSpecEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count8 ?? 0);
            var count9 = await context.Set<StrategyLinkEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count9 ?? 0);
            var count10 = await context.Set<StrategyLinkTargetEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count10 ?? 0);
            var count11 = await context.Set<StrategyLinkTargetNodeEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count11 ?? 0);
            var count12 = await context.Set<StrategyPermissionEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count12 ?? 0);
            return max;
        }

        /// <summary>
        /// Information records and their fields share one id range with template labels.
        /// </summary>
        private static async Task<int> InformationMaxSeq(DbContext context)
        {

            var count1 = await context.Set<InformationEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<InformationFieldEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            // Template labels are part of the information range, and both InformationEntity and
            // TemplateLabelEntity point to this function, so neither type can be handed an id the
            // other already holds.
            var count3 = await context.Set<TemplateLabelEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);

            return max;
        }

        /// <summary>
        /// Ceiling over mobile styles, layouts and fields.
        /// </summary>
        private static async Task<int> TemplateMobileMaxSeq(DbContext context)
        {

            var count1 = await context.Set<TemplateMobileStyleEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<TemplateMobileLayoutEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<TemplateMobileFieldEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);

            return max;
        }
        /// <summary>
        /// Ceiling over classifications and their nodes.
        /// </summary>
        private static async Task<int> TemplateClassificationMaxSeq(DbContext context)
        {

            var count1 = await context.Set<ClassificationEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<ClassificationNodeEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);

            return max;
        }

        /// <summary>
        /// Covers cron jobs, nodes and triggers only. CronJobLogEntity has a generator identity but
        /// no handler, so FindMaxHandle returns null for it.
        /// </summary>
        private static async Task<int> CronJobMaxSeq(DbContext context)
        {
            var count1 = await context.Set<CronJobEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<CronJobNodeEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<CronJobTriggerEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);

            return max;
        }

        /// <summary>
        /// Keyed only by ViewEntity, yet it includes view fields, sources and relations even though
        /// those types map to their own generator identities. The union view field and source types
        /// are not scanned.
        /// </summary>
        private static async Task<int> ViewMaxSeq(DbContext context)
        {
            var count1 = await context.Set<ViewEntity>().MaxAsync(e => (int?)e.Id);
            var max = count1 ?? 0;
            var count2 = await context.Set<ViewFieldEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count2 ?? 0);
            var count3 = await context.Set<ViewSourceEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count3 ?? 0);
            var count4 = await context.Set<ViewSourceRelationEntity>().Where(e => e.Id > max).MaxAsync(e => (int?)e.Id);
            max = Math.Max(max, count4 ?? 0);

            return max;
        }
    }
}
