/*
 * Assembles an Entity Framework Core model by applying a fixed sequence of entity type
 * configurations to a ModelBuilder, each constructed with the same injected IDbTypeMapping. Build
 * first runs every configuration class. It then declares four one-to-many relationships whose
 * dependents hold an Owner foreign key, and finally calls the virtual Customize hook. The only
 * state shared across all of this is the mapping passed to the constructor. EF Core applies each
 * call as soon as it is made, so the order of class configurations, then explicit relationships,
 * then Customize decides which setting wins when two touch the same entity.
 */
using Renvevio.DomainModels;
using Renvevio.DomainModels.Builders;

using Microsoft.EntityFrameworkCore;

namespace Renvevio.Infrastructure
{
    /// <summary>
    /// Holds no state besides the type mapping and never changes it, so one instance can run Build
    /// against several ModelBuilder objects and give each the same configuration.
    /// </summary>
    public class ConceptualModelBuilder : IConceptualModelBuilder
    {
        /// <summary>
        /// Takes the mapping that every entity configuration in Build is constructed with; it is
        /// stored as given and not checked here.
        /// </summary>
        public ConceptualModelBuilder(IDbTypeMapping mapping)
        {
            DbTypeMapping = mapping;
        }

        /// <summary>
        /// Protected so that a subclass overriding Customize can configure its own entities with
        /// the same mapping the built-in configurations receive; it cannot be reassigned after
        /// construction.
        /// </summary>
        protected IDbTypeMapping DbTypeMapping { get; }

        /// <summary>
        /// Runs the model setup in three stages on the supplied builder: per-entity configuration
        /// classes, explicit owner relationships, then the Customize hook. A stage may touch
        /// entities already configured by an earlier one, and EF Core keeps the last explicit value
        /// for a conflicting setting, so reordering the stages changes which configuration wins.
        /// </summary>
        public void Build(ModelBuilder builder)
        {
            // ApplyConfiguration calls the configuration's Configure method at once with
            // builder.Entity of its entity type, so each line here both adds that entity type to
            // the model and applies its settings; a new configuration object is created for every
            // call.
            builder.ApplyConfiguration(new UniqueSequenceConfig(DbTypeMapping));
            builder.ApplyConfiguration(new CredentialEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataFieldEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSheetEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataTypeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ErrorLogEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new FunctionEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new FunctionParamEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new FunctionTypeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new LargeFileEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new LogEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new SmallFileEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StoredProcedureEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StoredProcedureParamEntityConfig(DbTypeMapping));
            // Order within this list matters only where two configurations set the same facet of
            // one entity or relationship; the later call then overrides the earlier, and otherwise
            // the lines can be reordered without effect.
            builder.ApplyConfiguration(new MutableNameEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new CategoryEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new CommandEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new SettingEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new LoginProviderEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new NameValuePair_zhcnConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DepartmentEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new UserEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new UserOrgEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new EmailEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new UserAttributeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new PermissionEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new RoleEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new UserPermissionEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecCheckEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecCheckNodeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecComboEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecComboNodeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecDatetimeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecListEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecListFieldEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecListRelationEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecListSourceEntityConfig(DbTypeMapping));
            // Every configuration gets the same IDbTypeMapping instance through its constructor,
            // so supplying a different mapping to this class changes what all of them receive in
            // one place.
            builder.ApplyConfiguration(new DataSpecProgressEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecSerialEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecSerialLogEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecSerialRuleEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecSerialSetEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecSummaryEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecSwitchEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecTreeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecTreeFieldEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecTreeRelationEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecTreeSourceEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataSpecScoreEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ClassificationEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ClassificationNodeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ControlEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ControlSourceEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ControlSourceRelationEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new DataFieldConditionEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new MessageEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QueryFormulaEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QueryFormulaFieldEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QueryFormulaRelationEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QueryFormulaSourceEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateActionEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateActionNodeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateConnectEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateConnectNodeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateFieldSpecEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateFileEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateHyperLinkEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateHyperLinkNodeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateHyperLinkRelationEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplatePermissionEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WarningEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WarningFieldEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WarningSourceEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WarningSourceRelationEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WriteFormulaEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WriteFormulaFieldEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WriteFormulaRelationEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WriteFormulaSourceEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateCodeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateCodeNodeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateFieldCodeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateStyleActionEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateLabelEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateEmailEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WorkFlowActivityEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WorkFlowDataTransferEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WorkFlowDirectionEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WorkFlowEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WorkFlowInstanceEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WorkFlowPermissionEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WorkFlowTaskEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new WorkFlowTaskLogEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new LinkedServerEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new LinkServerObjectCollectionConfig(DbTypeMapping));
            builder.ApplyConfiguration(new LinkServerObjectColumnsConfig(DbTypeMapping));
            builder.ApplyConfiguration(new LinkServerObjectRegistrationConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ViewCombineEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ViewCombineFieldEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ViewCombineFillEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ViewCombineSourceEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ViewEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ViewFieldEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ViewSourceEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ViewSourceRelationEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ApiServerEntityConifg(DbTypeMapping));
            builder.ApplyConfiguration(new ApiCallEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ApiCallParameterEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new ApiCallMappingEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new BindingEnvironmentEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new BindingVariableEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyChartEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyChartSourceEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyChartSourceFieldEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyChartSourceRelationEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyChartSourceSortOrderEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyChartSourceTableEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyDataSpecEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyLinkEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyLinkTargetEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyLinkTargetNodeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new StrategyPermissionEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new IdentityUserClaimEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new IdentityUserTokenEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QuartzBlobTriggerConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QuartzCalendarConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QuartzCronTriggerConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QuartzFiredTriggerConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QuartzJobDetailConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QuartzLockConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QuartzPausedTriggerGrpsConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QuartzSchedulerStateConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QuartzSimpleTriggerConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QuartzSimpropTriggerConfig(DbTypeMapping));
            builder.ApplyConfiguration(new QuartzTriggerConfig(DbTypeMapping));
            builder.ApplyConfiguration(new CronJobEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new CronJobNodeEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new CronJobTriggerEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new CronJobLogEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new InformationEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new InformationFieldEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateMobileStyleEntityConfig(DbTypeMapping));
            builder.ApplyConfiguration(new TemplateMobileLayoutEntityConfig(DbTypeMapping));
            // Last class-based configuration; from here on every listed entity already carries its
            // class settings, so the relationship calls below are applied on top of them and win
            // where they conflict.
            builder.ApplyConfiguration(new TemplateMobileFieldEntityConfig(DbTypeMapping));

            //一个主实体对应多个被动从实体不支持直接映射
            builder.Entity<TemplateActionEntity>().HasMany(e => e.Nodes).WithOne().HasForeignKey(e => e.Owner);
            // ApiCallEntity gets two separate one-to-many relationships, one per collection, and
            // each dependent type uses its own Owner property as the foreign key. As with the
            // template action nodes above, the parameterless WithOne leaves the dependents with no
            // navigation back to the call, so code reaches the parent only through Owner.
            builder.Entity<ApiCallEntity>().HasMany(e => e.Parameters).WithOne().HasForeignKey(e => e.Owner);
            // Configured independently of the Parameters relationship on the line above. A mapping
            // row and a parameter row can point to the same call, each through the Owner property
            // of its own type.
            builder.Entity<ApiCallEntity>().HasMany(e => e.Mappings).WithOne().HasForeignKey(e => e.Owner);
            // Same owner pattern for the variables of a binding environment. Because this call
            // comes after the configuration classes, it decides the relationship's shape even if a
            // class also described this collection.
            builder.Entity<BindingEnvironmentEntity>().HasMany(e => e.Variables).WithOne().HasForeignKey(e => e.Owner);

            // Customize runs last, so an override sees the finished built-in model, and anything
            // it sets for an existing entity replaces the values above. The base implementation is
            // empty, so without an override Build ends after the four relationships.
            Customize(builder);
        }

        /// <summary>
        /// Extension point with an empty body. An override receives the ModelBuilder that Build has
        /// just filled and can use DbTypeMapping to add entities or adjust existing ones. Calling
        /// base from an override adds nothing.
        /// </summary>
        protected virtual void Customize(ModelBuilder modelBuilder)
        { }
    }
}
