/*
 * Registers the AutoMapper type maps between the DomainModels entities and the Resources types,
 * all inside the MappingProfile constructor, so they exist once the profile is added to a mapper
 * configuration. Entity-to-resource maps serve reads, and resource-to-entity maps serve inserts
 * and updates. Members with matching names copy by convention, and each ForMember overrides one
 * destination member with a computed value or an Ignore. Many write maps undo a read conversion,
 * such as an int compared into a bool and written back as 1 or 0, or AlertUnit divided by 3600 and
 * multiplied back. Raw text members pass through RemoveHtmlTag into their stored counterparts, and
 * id lists round-trip through TryToJson and TryParseAsInt32Array.
 */
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Resources;
using WebApplication.Extensions;

namespace WebApplication.Configurations
{
    /// <summary>
    /// AutoMapper配置
    /// </summary>
    public partial class MappingProfile : Profile
    {
        /// <summary>
        /// AutoMapper配置
        /// 约定使用xxxResource → xxxEntity的转换规范
        /// </summary>
        public MappingProfile()
        {
            #region select mapping

            #region DataType

            // Members copy by matching name, including AutoMapper's flattening of nested names. A
            // destination member with no counterpart stays at its default unless a ForMember
            // supplies it.
            CreateMap<DataTypeEntity, DataTypeResource>();

            #endregion

            #region IdName

            CreateMap<IdNameUnitEntity, IdNameUnitResource>();

            #endregion

            #region Department

            // Unit is nullable on the entity, and a null reads as false. A department with no
            // stored value therefore looks the same in the resource as one stored as false.
            CreateMap<DepartmentEntity, DepartmentResource>()
                .ForMember(d => d.Unit, opt => opt.MapFrom(s => s.Unit ?? false));
            // The add, update, short and import resources are all filled by name from the same
            // department row, so each shows only the members its own type declares. Their write
            // maps are in the insert and update region.
            CreateMap<DepartmentEntity, DepartmentAddResource>();
            CreateMap<DepartmentEntity, DepartmentUpdateResource>();
            CreateMap<DepartmentEntity, ShortDepartmentResource>();
            CreateMap<DepartmentEntity, DepartmentImportResource>();

            #endregion

            #region Role

            CreateMap<RoleEntity, RoleResource>();
            CreateMap<RoleEntity, RoleUpdateResource>();
            // Roles share MixTreeNodeResource with templates, workflows, strategies and
            // categories. Owner becomes ParentId to attach the node to its parent, and the fixed
            // NodeType lets a consumer of the mixed list tell the node kinds apart.
            CreateMap<RoleEntity, MixTreeNodeResource>()
                .ForMember(d => d.ParentId, opt => opt.MapFrom(s => s.Owner))
                .ForMember(d => d.NodeType, opt => opt.MapFrom(s => "role"));

            #endregion

            #region User

            // Password is never copied from the entity. Every UserResource built here carries
            // FakePassword.Value instead, so the stored value does not travel out through this
            // map.
            CreateMap<UserEntity, UserResource>().ForMember(u => u.Password, opt => opt.MapFrom(s => FakePassword.Value));
            CreateMap<UserEntity, ShortUserResource>();
            CreateMap<UserEntity, UserUpdateResource>();
            CreateMap<UserEntity, UserImportResource>();

            #endregion

            #region Permission

            CreateMap<PermissionEntity, PermissionResource>();
            // A permission row is presented as a short department entry. DeptId and DeptName fill
            // the department Id and Name, and the permission's own Id moves to PermissionId so the
            // caller can still address the permission. Example: permission Id 12 on DeptId 4 gives
            // Id 4 and PermissionId 12.
            CreateMap<PermissionEntity, ShortDepartmentResource>()
                .ForMember(d => d.Id, opt => opt.MapFrom(s => s.DeptId))
                .ForMember(d => d.Name, opt => opt.MapFrom(s => s.DeptName))
                .ForMember(d => d.PermissionId, opt => opt.MapFrom(s => s.Id));

            #endregion

            #region Template

            // NodeType is "strategy" when Type equals the TemplateType.Strategy value and
            // "template" for any other Type, including numbers that no enum member names.
            CreateMap<TemplateEntity, MixTreeNodeResource>()
                .ForMember(d => d.ParentId, opt => opt.MapFrom(s => s.Owner))
                .ForMember(d => d.NodeType, opt => opt.MapFrom(s => s.Type == (int)TemplateType.Strategy ? "strategy" : "template"));
            CreateMap<TemplateEntity, TemplateAttributeResource>();
            CreateMap<TemplateEntity, TemplateMobileAttributeResource>();
            // The update resource exposes the parent as ParentId. The TemplateUpdateResource write
            // map puts it back into Owner, so the two maps must change together.
            CreateMap<TemplateEntity, TemplateUpdateResource>()
                .ForMember(d => d.ParentId, opt => opt.MapFrom(s => s.Owner));

            #endregion

            #region UserTemplate

            // UserTemplate rows use the same Owner-to-ParentId and Type-to-NodeType rules as the
            // TemplateEntity tree map, so both trees label strategy templates identically.
            CreateMap<UserTemplate, MixUserTemplateTreeNodeResource>()
                .ForMember(d => d.ParentId, opt => opt.MapFrom(s => s.Owner))
                .ForMember(d => d.NodeType, opt => opt.MapFrom(s => s.Type == (int)TemplateType.Strategy ? "strategy" : "template"));
            #endregion

            #region DataSheet

            CreateMap<DataSheetEntity, DataSheetResource>();
            CreateMap<DataSheetEntity, ShortDataSheetResource>();

            #endregion

            #region DataField

            // Visible is inverted into Invisible. CondId turns from a number into a flag that is
            // true for any value above zero. The write map stores true as 1, so a stored CondId of
            // 7 reads as true and saves back as 1, while 0 or a negative value reads as false and
            // saves as 0. A null AutoMerge reads as 0.
            CreateMap<DataFieldEntity, DataFieldResource>()
                .ForMember(d => d.Invisible, opt => opt.MapFrom(s => !s.Visible))
                .ForMember(d => d.AutoMerge, opt => opt.MapFrom(s => s.AutoMerge ?? 0))
                .ForMember(d => d.CondId, opt => opt.MapFrom(s => s.CondId > 0));
            // OrderBy is computed by passing the entity's OrderBy through OrderbyConverter rather
            // than copied by name.
            CreateMap<DataFieldEntity, ShortDataFieldResource>()
                .ForMember(d => d.OrderBy,
                    opt => { opt.MapFrom(e => OrderbyConverter(e.OrderBy)); });
            // Node resources for sheets and fields rename and convert nothing; every member they
            // receive comes by name.
            CreateMap<DataSheetEntity, NodeDataSheetResource>();
            CreateMap<DataFieldEntity, NodeDataFieldResource>();

            #endregion

            #region Worksheet

            // TemplateEntity also feeds the tree, attribute, mobile attribute and update resources
            // above. Each is filled from the same row and differs only in which members its type
            // declares.
            CreateMap<TemplateEntity, TemplateResource>();
            CreateMap<DataFieldSpecEntity, DataFieldSpecResource>();
            // The command's Filter and RawFilter surface as LockFilter and RawLockFilter. On
            // write, Filter is rebuilt from RawLockFilter, so a LockFilter sent back by a client
            // does not reach the entity's Filter.
            CreateMap<CommandEntity, TemplateLockFilterResource>()
                .ForMember(d => d.LockFilter, opt => opt.MapFrom(s => s.Filter))
                .ForMember(d => d.RawLockFilter, opt => opt.MapFrom(s => s.RawFilter));
            CreateMap<TemplateFieldSpecEntity, TemplateFieldSpecResource>();
            // Only the formula members of a field travel in this resource. Its write map rebuilds
            // ExcelFormula from RawExcelFormula.
            CreateMap<DataFieldEntity, TemplateFieldExcelFormulaResource>();

            #endregion

            #region DataSpecSummary

            CreateMap<DataSpecSummaryEntity, DataSpecSummaryResource>();

            #endregion

            #region DataSpecSerial

            CreateMap<DataSpecSerialEntity, DataSpecSerialResource>();

            #endregion

            #region DataSpecCombo

            // SourceType and SortOrder become flags that are true only when they equal
            // DataSourceType.DataTable and SortOrder.Ascending. The write map stores literal 1 or
            // 0 for SourceType and 1 or -1 for SortOrder, so a flag survives a round trip only
            // while both enum values equal 1.
            CreateMap<DataSpecComboEntity, DataSpecComboResource>()
                .ForMember(d => d.SourceType, opt => opt.MapFrom(s => s.SourceType == (int)DataSourceType.DataTable))
                .ForMember(d => d.SortOrder, opt => opt.MapFrom(s => s.SortOrder == (int)SortOrder.Ascending));
            CreateMap<DataSpecComboNodeEntity, DataSpecComboNodeResource>();

            #endregion

            #region DataSpecList

            CreateMap<DataSpecListEntity, DataSpecListResource>();
            // The list field's SortOrder is exposed as OrderBy. The write map renames it back, so
            // the pair must stay in step.
            CreateMap<DataSpecListFieldEntity, DataSpecListFieldResource>()
                .ForMember(d => d.OrderBy, opt => opt.MapFrom(s => s.SortOrder));
            // Source tables and relations of lists, trees, formulas, views, controls, warnings and
            // chart sources all reuse SourceTableResource and SourceRelationResource. On write,
            // the entity type is chosen by the destination type requested from the mapper.
            CreateMap<DataSpecListSourceEntity, SourceTableResource>();
            // Relations map by name on read. On write, each kind rebuilds Condition from
            // RawCondition through RemoveHtmlTag.
            CreateMap<DataSpecListRelationEntity, SourceRelationResource>();

            #endregion

            #region DataSpecSerial

            // These short resources sit in regions repeating the names above. AutoMapper keys each
            // map by its source and destination type pair, so splitting them across regions
            // changes nothing.
            CreateMap<DataSpecSerialEntity, ShortDataSpecSerialResource>();

            #endregion

            #region DataSpecCombo

            // The short combo resource converts SourceType the same way as the full one but leaves
            // SortOrder to name matching.
            CreateMap<DataSpecComboEntity, ShortDataSpecComboResource>()
                .ForMember(d => d.SourceType, opt => opt.MapFrom(s => s.SourceType == (int)DataSourceType.DataTable));

            #endregion

            #region DataSpecList

            CreateMap<DataSpecListEntity, ShortDataSpecListResource>();

            #endregion

            #region DataSpecSerialRule

            CreateMap<DataSpecSerialRuleEntity, DataSpecSerialRuleResource>();

            #endregion

            #region DataSpecSwitch

            CreateMap<DataSpecSwitchEntity, DataSpecSwitchResource>();
            CreateMap<DataSpecSwitchEntity, ShortDataSpecSwitchResource>();

            #endregion

            #region DataSpecCheck

            // Checks follow the combo rules. SourceType and SortOrder become flags compared
            // against DataSourceType.DataTable and SortOrder.Ascending, and the write map stores
            // 1/0 and 1/-1.
            CreateMap<DataSpecCheckEntity, DataSpecCheckResource>()
                .ForMember(d => d.SourceType, opt => opt.MapFrom(s => s.SourceType == (int)DataSourceType.DataTable))
                .ForMember(d => d.SortOrder, opt => opt.MapFrom(s => s.SortOrder == (int)SortOrder.Ascending));
            CreateMap<DataSpecCheckNodeEntity, DataSpecCheckNodeResource>();
            // As with the short combo, only SourceType is converted for the short check.
            CreateMap<DataSpecCheckEntity, ShortDataSpecCheckResource>()
                .ForMember(d => d.SourceType, opt => opt.MapFrom(s => s.SourceType == (int)DataSourceType.DataTable));

            #endregion

            #region DataSpecTree

            CreateMap<DataSpecTreeEntity, DataSpecTreeResource>();
            // The tree field's SortOrder is exposed as OrderBy, the same rename used for list
            // fields.
            CreateMap<DataSpecTreeFieldEntity, DataSpecTreeFieldResource>()
                .ForMember(d => d.OrderBy, opt => opt.MapFrom(s => s.SortOrder));
            CreateMap<DataSpecTreeSourceEntity, SourceTableResource>();
            CreateMap<DataSpecTreeRelationEntity, SourceRelationResource>();

            #endregion

            #region DataSpecTree

            CreateMap<DataSpecTreeEntity, ShortDataSpecTreeResource>();

            #endregion

            #region TemplatePermission

            // Template permissions map by name in both directions. The matching write maps are in
            // the insert and update region.
            CreateMap<TemplatePermissionEntity, ShortTemplatePermissionResource>();
            CreateMap<TemplatePermissionEntity, TemplateComposePermissionResource>();

            #endregion

            #region FunctionType

            // Function types, functions and their parameters have no resource-to-entity map in
            // this profile, so they are only read through it.
            CreateMap<FunctionTypeEntity, NodeFunctionTypeResource>();

            #endregion

            #region Function

            CreateMap<FunctionEntity, NodeFunctionResource>();
            CreateMap<FunctionParamEntity, NodeFunctionParamResource>();

            #endregion

            #region WriteFormula

            // ActivityIdList is parsed with TryParseAsInt32Array into Activities. The write map
            // serializes Activities with TryToJson, so both directions must agree on the text
            // format.
            CreateMap<WriteFormulaEntity, WriteFormulaResource>()
                .ForMember(d => d.Activities, opt => opt.MapFrom(s => s.ActivityIdList.TryParseAsInt32Array()));

            // The short write formula converts no Activities; its members copy by name.
            CreateMap<WriteFormulaEntity, ShortWriteFormulaResource>();

            CreateMap<WriteFormulaFieldEntity, WriteFormulaFieldResource>();

            // Write formula sources and relations reuse the shared source resources, with their
            // own write maps further down.
            CreateMap<WriteFormulaSourceEntity, SourceTableResource>();

            CreateMap<WriteFormulaRelationEntity, SourceRelationResource>();

            #endregion

            #region QueryFormula

            // Query formulas follow the write formula pattern for Activities. Their write map also
            // stores a null TableId as 0.
            CreateMap<QueryFormulaEntity, QueryFormulaResource>()
                .ForMember(d => d.Activities, opt => opt.MapFrom(s => s.ActivityIdList.TryParseAsInt32Array()));

            CreateMap<QueryFormulaEntity, ShortQueryFormulaResource>();

            CreateMap<QueryFormulaFieldEntity, QueryFormulaFieldResource>();

            CreateMap<QueryFormulaSourceEntity, SourceTableResource>();

            CreateMap<QueryFormulaRelationEntity, SourceRelationResource>();

            #endregion

            #region WorkFlow

            // Workflows enter the mixed tree with NodeType "template", the same label that
            // ordinary templates receive.
            CreateMap<WorkFlowEntity, MixTreeNodeResource>()
                .ForMember(d => d.ParentId, opt => opt.MapFrom(s => s.Owner))
                .ForMember(d => d.NodeType, opt => opt.MapFrom(s => "template"));
            CreateMap<WorkFlowEntity, WorkFlowResource>();
            // Activity attributes reuse IdNameUnitResource, the same shape as plain id and name
            // items. The reverse map is registered in the WorkFlow write region.
            CreateMap<WorkFlowActivityAttribute, IdNameUnitResource>();

            // Id, Name, Color and Location are reshaped into Key, Text, Fill and Loc. Each area is
            // stored as an id member plus a name member, and WorkFlowActivityToList joins each
            // pair into one list; the write map splits it again. Formula text is parsed into a
            // List<int>. AlertUnit is divided by 3600 here and multiplied on write, so a stored
            // 7200 shows as 2 and a posted 2 saves as 7200.
            CreateMap<WorkFlowActivityEntity, WorkFlowActivityResource>()
                .ForMember(d => d.Key, opt => opt.MapFrom(s => s.Id))
                .ForMember(d => d.Text, opt => opt.MapFrom(s => s.Name))
                .ForMember(d => d.Figure, opt => opt.MapFrom(s => s.Figure))
                .ForMember(d => d.Fill, opt => opt.MapFrom(s => s.Color))
                .ForMember(d => d.Loc, opt => opt.MapFrom(s => s.Location))
                .ForMember(d => d.OperArea, opt => opt.MapFrom(s => WorkFlowActivityToList(s.OperAreaId, s.OperAreaName)))
                .ForMember(d => d.ViewArea, opt => opt.MapFrom(s => WorkFlowActivityToList(s.ViewAreaId, s.ViewAreaName)))
                .ForMember(d => d.NoteArea, opt => opt.MapFrom(s => WorkFlowActivityToList(s.NoteAreaId, s.NoteAreaName)))
                .ForMember(d => d.CarbonCopy, opt => opt.MapFrom(s => WorkFlowActivityToList(s.CarbonCopyId, s.CarbonCopyName)))
                .ForMember(d => d.Role, opt => opt.MapFrom(s => WorkFlowActivityToList(s.RoleId, s.RoleName)))
                .ForMember(d => d.OrgType, opt => opt.MapFrom(s => WorkFlowActivityOrgType(s.OrgType)))
                .ForMember(d => d.Formula, opt => opt.MapFrom(s => s.Formula.TryParseAsObject<List<int>>()))
                .ForMember(d => d.AlertUnit, opt => opt.MapFrom(s => s.AlertUnit / 3600))
                .ForMember(d => d.MessageSpecId, opt => opt.MapFrom(s => StringToNumber(s.MessageSpecId)));
            // Directions use the same Key and Text naming as activities, with PrevId and NextId
            // exposed as From and To.
            CreateMap<WorkFlowDirectionEntity, WorkFlowDirectionResource>()
                .ForMember(d => d.Key, opt => opt.MapFrom(s => s.Id))
                .ForMember(d => d.Text, opt => opt.MapFrom(s => s.Name))
                .ForMember(d => d.From, opt => opt.MapFrom(s => s.PrevId))
                .ForMember(d => d.To, opt => opt.MapFrom(s => s.NextId));
            // ParentId comes from Owner, matching the tree maps. The WorkFlowUpdateResource write
            // map reverses it.
            CreateMap<WorkFlowEntity, WorkFlowUpdateResource>()
                .ForMember(d => d.ParentId, opt => opt.MapFrom(s => s.Owner));
            CreateMap<WorkFlowDataTransferEntity, WorkFlowDataTransferResource>();

            CreateMap<WorkFlowEntity, ShortWorkFlowResource>();
            CreateMap<WorkFlowActivityEntity, ShortWorkFlowActivityResource>();

            CreateMap<WorkFlowEntity, WorkFlowAttributeResource>();

            // The task's ReportId is exposed as RecordId. Tasks, task logs and instances have no
            // write map here.
            CreateMap<WorkFlowTaskEntity, WorkFlowTaskResource>()
                .ForMember(d => d.RecordId, opt => opt.MapFrom(s => s.ReportId));

            CreateMap<WorkFlowTaskLogEntity, WorkFlowTaskLogResource>();

            CreateMap<WorkFlowInstanceEntity, WorkFlowInstanceResource>();

            // The per-user workflow tree uses the same ParentId and NodeType rules as the mixed
            // tree map above.
            CreateMap<WorkFlowEntity, MixUserWorkFlowTreeNodeResource>()
                .ForMember(d => d.ParentId, opt => opt.MapFrom(s => s.Owner))
                .ForMember(d => d.NodeType, opt => opt.MapFrom(s => "template"));

            // Candidate is filled from the activity's User member; the other members copy by name.
            CreateMap<WorkFlowActivityEntity, ShortWorkFlowActivityCandidateResource>()
                .ForMember(d => d.Candidate, opt => opt.MapFrom(s => s.User));

            #endregion

            #region WorkFlowPermission

            CreateMap<WorkFlowPermissionEntity, WorkFlowPermissionResource>();
            CreateMap<WorkFlowPermissionGroup, WorkFlowPermissionGroupResource>();

            #endregion

            #region SimpleWorkFlow

            CreateMap<WorkFlowEntity, SimpleWorkFlowResource>();

            // The simple activity carries only the layout renames. Area lists, formula, alert and
            // message conversions are left out, and there is no simple write map.
            CreateMap<WorkFlowActivityEntity, SimpleWorkFlowActivityResource>()
                .ForMember(d => d.Key, opt => opt.MapFrom(s => s.Id))
                .ForMember(d => d.Text, opt => opt.MapFrom(s => s.Name))
                .ForMember(d => d.Figure, opt => opt.MapFrom(s => s.Figure))
                .ForMember(d => d.Fill, opt => opt.MapFrom(s => s.Color))
                .ForMember(d => d.Loc, opt => opt.MapFrom(s => s.Location));
            // These are the same renames as the full direction map. No simple direction write map
            // exists, so Condition is never rebuilt through this shape.
            CreateMap<WorkFlowDirectionEntity, SimpleWorkFlowDirectionResource>()
                .ForMember(d => d.Key, opt => opt.MapFrom(s => s.Id))
                .ForMember(d => d.Text, opt => opt.MapFrom(s => s.Name))
                .ForMember(d => d.From, opt => opt.MapFrom(s => s.PrevId))
                .ForMember(d => d.To, opt => opt.MapFrom(s => s.NextId));

            #endregion

            #region LinkServer

            CreateMap<LinkedServerEntity, LinkServerResource>();
            CreateMap<LinkedServerEntity, ShortLinkServerResource>();
            // Both LinkServerObject and LinkServerObjectRegistration feed
            // LinkServerObjectResource, but the write map targets only
            // LinkServerObjectRegistration.
            CreateMap<LinkServerObject, LinkServerObjectResource>();
            CreateMap<LinkServerObjectRegistration, LinkServerObjectResource>();
            CreateMap<LinkServerObjectColumns, LinkServerObjectColumnResource>();
            // A registration also maps to the collection resource. Its write map rebuilds Filter
            // from RawFilter.
            CreateMap<LinkServerObjectRegistration, LinkServerObjectCollectionResource>();
            #endregion

            #region View

            CreateMap<ViewEntity, ShortViewResource>();
            CreateMap<ViewEntity, ViewResource>();
            // View fields expose SortOrder as OrderBy, renamed back on write.
            CreateMap<ViewFieldEntity, ViewFieldResource>()
                .ForMember(d => d.OrderBy, opt => opt.MapFrom(s => s.SortOrder));
            CreateMap<ViewSourceEntity, SourceTableResource>();
            CreateMap<ViewSourceRelationEntity, SourceRelationResource>();

            // Combined views reuse ShortViewResource, so lists of plain and combined views share
            // one summary shape.
            CreateMap<ViewCombineEntity, ShortViewResource>();
            CreateMap<ViewCombineEntity, ViewCombineResource>();
            // A null OrderBy reads as 0. The write map copies OrderBy by name with no default.
            CreateMap<ViewCombineFieldEntity, ViewCombineFieldResource>()
                .ForMember(d => d.OrderBy, opt => opt.MapFrom(s => s.OrderBy ?? 0));
            CreateMap<ViewCombineFillEntity, ViewCombineFillResource>();
            CreateMap<ViewCombineSourceEntity, ViewCombineSourceResource>();

            #endregion

            #region SmallFile

            CreateMap<SmallFileEntity, SmallFileResource>();
            CreateMap<SmallFileEntity, ShortSmallFileResource>();

            #endregion

            #region LargeFile

            CreateMap<LargeFileEntity, LargeFileResource>();
            CreateMap<LargeFileEntity, ShortLargeFileResource>();

            #endregion

            #region Control

            // Activities are parsed from ActivityIdList, and a null Operation reads as 0.
            // OperateFields is serialized with TryToJson on write but has no explicit read
            // conversion here.
            CreateMap<ControlEntity, ControlResource>()
                .ForMember(u => u.Activities, opt => opt.MapFrom(s => s.ActivityIdList.TryParseAsInt32Array()))
                .ForMember(d => d.Operation, opt => opt.MapFrom(e => e.Operation ?? 0));
            CreateMap<ControlSourceEntity, SourceTableResource>();
            CreateMap<ControlSourceRelationEntity, SourceRelationResource>();
            CreateMap<ControlEntity, ShortControlResource>();

            #endregion

            #region StoredProcedure

            // Stored procedures keep their activities in ActivityId rather than ActivityIdList.
            // The write map serializes Activities back into that same member.
            CreateMap<StoredProcedureEntity, StoredProcedureResource>()
                .ForMember(u => u.Activities, opt => opt.MapFrom(s => s.ActivityId.TryParseAsInt32Array()));
            CreateMap<StoredProcedureParamEntity, StoredProcedureParamResource>();
            CreateMap<StoredProcedureEntity, StoredProcedureUpdateResource>();
            CreateMap<ControlSourceRelationEntity, SourceRelationResource>();
            CreateMap<StoredProcedureEntity, ShortStoredProcedureResource>();

            #endregion

            #region Messge

            CreateMap<MessageEntity, MessageResource>();

            #endregion

            #region Classification

            CreateMap<ClassificationEntity, ClassificationResource>();
            // Null ValueFieldId and OrderFieldId read as 0, and the write map applies the same
            // default. A stored null is therefore saved as 0 after a round trip.
            CreateMap<ClassificationNodeEntity, ClassificationNodeResource>()
                .ForMember(d => d.ValueFieldId, opt => opt.MapFrom(s => s.ValueFieldId ?? 0))
                .ForMember(d => d.OrderFieldId, opt => opt.MapFrom(s => s.OrderFieldId ?? 0));

            #endregion

            #region TemplateConnect

            // Entity Nodes and LinkNodes are copied into separate resource lists on read. On write
            // the two are concatenated into the entity's Nodes with Nodes first, so two nodes plus
            // one link node save as three Nodes, with the link node last.
            CreateMap<TemplateConnectEntity, TemplateConnectResource>()
                .ForMember(d => d.Nodes,
                    opt => opt.MapFrom(s => s.Nodes))
                .ForMember(d => d.LinkNodes,
                    opt => opt.MapFrom(s => s.LinkNodes));
            CreateMap<TemplateConnectNodeEntity, TemplateConnectNodeResource>();
            // ExecParam text is parsed into an object with TryParseAsObject for the short
            // resource.
            CreateMap<TemplateConnectEntity, ShortTemplateConnectResource>()
                .ForMember(d => d.ExecParam, opt => opt.MapFrom(s => s.ExecParam.TryParseAsObject()));

            #endregion

            #region TemplateHyperLink

            // Hyperlinks reuse the connect resources. Unlike the connect write map, their write
            // map copies Nodes by name without merging in LinkNodes.
            CreateMap<TemplateHyperLinkEntity, TemplateConnectResource>();
            // A null FromField reads as 0; the write map applies the same default.
            CreateMap<TemplateHyperLinkNodeEntity, TemplateConnectNodeResource>()
                .ForMember(d => d.FromField, opt => opt.MapFrom(s => s.FromField ?? 0));
            CreateMap<TemplateHyperLinkEntity, ShortTemplateConnectResource>()
                .ForMember(d => d.ExecParam, opt => opt.MapFrom(s => s.ExecParam.TryParseAsObject()));

            #endregion

            #region DataFieldCondition

            // Short condition resources map in both directions. The full resource is written
            // through the map in the write region, which rebuilds Expression and defaults Seq.
            CreateMap<DataFieldConditionEntity, DataFieldConditionResource>();
            CreateMap<DataFieldConditionEntity, ShortDataFieldConditionResource>();
            CreateMap<ShortDataFieldConditionResource, DataFieldConditionEntity>();
            CreateMap<DataFieldConditionEntity, ShortDataFieldCondition>();

            #endregion

            #region Log

            CreateMap<LogEntity, LogResource>();

            #endregion

            #region Warning

            // Receiver is stored as comma-separated text, as the warning job reads it, and read as
            // an int array.
            CreateMap<WarningEntity, WarningResource>()
                .ForMember(u => u.Receiver, opt => opt.MapFrom(s => s.Receiver.TryParseAsInt32Array()));
            CreateMap<WarningSourceEntity, SourceTableResource>();
            CreateMap<WarningSourceRelationEntity, SourceRelationResource>();
            CreateMap<WarningEntity, ShortWarningResource>();
            CreateMap<WarningEntity, WarningUpdateResource>();
            CreateMap<WarningFieldEntity, WarningFieldResource>();

            #endregion

            #region WorksheetAction

            CreateMap<TemplateActionEntity, ShortTemplateActionResource>();
            CreateMap<TemplateActionEntity, TemplateActionResource>();
            CreateMap<TemplateActionNodeEntity, TemplateActionNodeResource>();
            // Action node parameters reuse StoredProcedureParamResource. Their write map rebuilds
            // Expression from RawExpression, the same way as for procedure parameters.
            CreateMap<TemplateActionNodeParamEntity, StoredProcedureParamResource>();

            #endregion

            #region TemplateCode

            CreateMap<TemplateCodeEntity, TemplateCodeResource>();
            CreateMap<TemplateCodeNodeEntity, TemplateCodeNodeResource>();

            #endregion

            #region Strategy

            CreateMap<StrategyEntity, StrategyResource>();

            // Strategies enter the mixed tree as "strategy", the same label a template gets when
            // its Type equals TemplateType.Strategy.
            CreateMap<StrategyEntity, MixTreeNodeResource>()
                .ForMember(d => d.ParentId, opt => opt.MapFrom(s => s.Owner))
                .ForMember(d => d.NodeType, opt => opt.MapFrom(s => "strategy"));

            // ParentId comes from Owner. The StrategyUpdateResource write map puts it back into
            // Owner.
            CreateMap<StrategyEntity, StrategyUpdateResource>()
                .ForMember(d => d.ParentId, opt => opt.MapFrom(s => s.Owner));

            CreateMap<StrategyChartEntity, StrategyChartResource>();

            CreateMap<StrategyChartSourceEntity, StrategyChartSourceResource>();

            // Chart source fields expose SortOrder as OrderBy, renamed back on write.
            CreateMap<StrategyChartSourceFieldEntity, StrategyChartSourceFieldResource>()
                .ForMember(d => d.OrderBy, opt => opt.MapFrom(s => s.SortOrder));

            CreateMap<StrategyChartSourceTableEntity, SourceTableResource>();

            CreateMap<StrategyChartSourceRelationEntity, SourceRelationResource>();

            // Sort order rows use the same SortOrder-to-OrderBy rename.
            CreateMap<StrategyChartSourceSortOrderEntity, StrategyChartSourceSortOrderResource>()
                .ForMember(d => d.OrderBy, opt => opt.MapFrom(s => s.SortOrder));

            CreateMap<StrategyDataSpecEntity, StrategyDataSpecResource>();

            CreateMap<StrategyLinkEntity, StrategyLinkResource>();

            CreateMap<StrategyLinkTargetEntity, StrategyLinkTargetResource>();

            CreateMap<StrategyLinkTargetNodeEntity, StrategyLinkTargetNodeResource>();

            CreateMap<StrategyPermissionEntity, StrategyPermissionResource>();
            CreateMap<StrategyPermissionGroup, StrategyPermissionGroupResource>();

            CreateMap<StrategyEntity, ShortStrategyResource>();

            // The per-user strategy tree uses the same ParentId and NodeType rules as the mixed
            // tree map.
            CreateMap<StrategyEntity, MixUserStrategyTreeNodeResource>()
                .ForMember(d => d.ParentId, opt => opt.MapFrom(s => s.Owner))
                .ForMember(d => d.NodeType, opt => opt.MapFrom(s => "strategy"));

            #endregion

            #region IdentityUserToken

            CreateMap<IdentityUserTokenEntity, IdentityUserTokenResource>();

            #endregion

            #region TemplateStyleAction

            CreateMap<TemplateStyleActionEntity, ShortStyleActionResource>();
            // Style actions parse ActivityIdList for both the full resource and the web short
            // resource. The plain short resource copies by name.
            CreateMap<TemplateStyleActionEntity, TemplateStyleActionResource>()
                .ForMember(d => d.Activities, opt => opt.MapFrom(s => s.ActivityIdList.TryParseAsInt32Array()));
            CreateMap<TemplateStyleActionEntity, ShortStyleActionWebResource>()
                .ForMember(d => d.Activities, opt => opt.MapFrom(s => s.ActivityIdList.TryParseAsInt32Array()));

            // This write map sits in the read region but behaves like the others. Filter is
            // rebuilt from RawFilter, and Activities are serialized back into ActivityIdList.
            CreateMap<TemplateStyleActionResource, TemplateStyleActionEntity>()
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)))
                .ForMember(d => d.ActivityIdList,
                    opt => opt.MapFrom(s => s.Activities.TryToJson()))
                ;
            #endregion

            #region Mutable

            // Mutable names map in both directions by name with no conversion.
            CreateMap<MutableNameEntity, MutableNameResource>();
            CreateMap<MutableNameResource, MutableNameEntity>();

            #endregion

            #region Information

            // On read, the resource's Receiver holds ReceiverName. On write, the same Receiver
            // member is passed to WorkFlowActivityId to fill the entity's Receiver, so it must
            // hold what that helper accepts.
            CreateMap<InformationEntity, InformationResource>()
                .ForMember(d => d.Receiver, opt => opt.MapFrom(s => s.ReceiverName))
                .ForMember(d => d.OrgType, opt => opt.MapFrom(s => WorkFlowActivityOrgType(s.OrgType)));
            CreateMap<InformationFieldEntity, InformationFieldResource>();
            CreateMap<InformationEntity, ShortInformationResource>();

            #endregion

            #region TemplateEmail

            CreateMap<TemplateLabelEntity, TemplateLabelResource>();
            // Address and Copy are read from AddressName and CopyName, and on write they pass
            // through WorkFlowActivityId, the same pattern as Information.
            CreateMap<TemplateEmailEntity, TemplateEmailResource>()
                .ForMember(d => d.Address, opt => opt.MapFrom(s => s.AddressName))
                .ForMember(d => d.Copy, opt => opt.MapFrom(s => s.CopyName))
                .ForMember(d => d.Activities, opt => opt.MapFrom(s => s.ActivityIdList.TryParseAsInt32Array()));
            CreateMap<TemplateEmailEntity, ShortTemplateEmailResource>();

            #endregion

            #region Category

            // Categories already carry ParentId, and the map copies it into Owner. This is the
            // opposite direction from the role, template, workflow and strategy tree maps, which
            // fill ParentId from Owner.
            CreateMap<CategoryEntity, MixTreeNodeResource>()
                .ForMember(d => d.Owner, opt => opt.MapFrom(s => s.ParentId))
                .ForMember(d => d.NodeType, opt => opt.MapFrom(s => "category"));
            CreateMap<CategoryEntity, CategoryResource>();
            CreateMap<CategoryEntity, CategoryUpdateResource>();

            #endregion

            #region MixUserTemplateTreeNode

            // The three per-user trees take categories with the same Owner and NodeType rules as
            // the mixed tree.
            CreateMap<CategoryEntity, MixUserTemplateTreeNodeResource>()
                .ForMember(d => d.Owner, opt => opt.MapFrom(s => s.ParentId))
                .ForMember(d => d.NodeType, opt => opt.MapFrom(s => "category"));

            CreateMap<CategoryEntity, MixUserWorkFlowTreeNodeResource>()
                .ForMember(d => d.Owner, opt => opt.MapFrom(s => s.ParentId))
                .ForMember(d => d.NodeType, opt => opt.MapFrom(s => "category"));

            CreateMap<CategoryEntity, MixUserStrategyTreeNodeResource>()
                .ForMember(d => d.Owner, opt => opt.MapFrom(s => s.ParentId))
                .ForMember(d => d.NodeType, opt => opt.MapFrom(s => "category"));

            #endregion

            #region TemplateMobileEntity

            CreateMap<TemplateMobileEntity, TemplateMobileResource>();

            #endregion

            #region TemplateMobileStyleEntity

            CreateMap<TemplateMobileStyleEntity, TemplateMobileStyleResource>();

            #endregion

            #region TemplateMobileLayoutEntity

            // Positions are numbers cast to DirectionType and shown as the lowercase member name.
            // A number with no named member becomes its digits, for example "9". The write map
            // parses the text with TryParseDirection.
            CreateMap<TemplateMobileLayoutEntity, TemplateMobileLayoutResource>()
                .ForMember(d => d.ImgPosition, opt => opt.MapFrom(s => ((DirectionType)s.ImgPosition).ToString().ToLower()))
                .ForMember(d => d.Position, opt => opt.MapFrom(s => ((DirectionType)s.Position).ToString().ToLower()));

            #endregion

            #region TemplateMobileFieldEntity

            // TitlePosition and Align use the same lowercase DirectionType name conversion.
            CreateMap<TemplateMobileFieldEntity, TemplateMobileFieldResource>()
                .ForMember(d => d.TitlePosition, opt => opt.MapFrom(s => ((DirectionType)s.TitlePosition).ToString().ToLower()))
                .ForMember(d => d.Align, opt => opt.MapFrom(s => ((DirectionType)s.Align).ToString().ToLower()));

            #endregion

            #region DataSheetMobileEntity

            CreateMap<DataSheetEntity, ShortDataSheetMobileResource>();

            #endregion

            #region DataFieldMobileEntity

            // Mobile sheet and field resources map by name. The field's write map rebuilds
            // ExcelFormula from RawExcelFormula.
            CreateMap<DataFieldEntity, ShortDataFieldMobileResource>();

            #endregion

            #region ShortTemplateMobileEntity

            CreateMap<TemplateMobileEntity, ShortTemplateMobileResource>();

            #endregion

            #region ShortTemplateMobileStyleEntity

            CreateMap<TemplateMobileStyleEntity, ShortTemplateMobileStyleResource>();

            #endregion

            #region ShortTemplateMobileLayoutEntity

            // Short layout and field resources use the same DirectionType text conversion as the
            // full ones.
            CreateMap<TemplateMobileLayoutEntity, ShortTemplateMobileLayoutResource>()
                .ForMember(d => d.ImgPosition, opt => opt.MapFrom(s => ((DirectionType)s.ImgPosition).ToString().ToLower()))
                .ForMember(d => d.Position, opt => opt.MapFrom(s => ((DirectionType)s.Position).ToString().ToLower()));

            #endregion

            #region ShortTemplateMobileFieldEntity

            CreateMap<TemplateMobileFieldEntity, ShortTemplateMobileFieldResource>()
                .ForMember(d => d.TitlePosition, opt => opt.MapFrom(s => ((DirectionType)s.TitlePosition).ToString().ToLower()))
                .ForMember(d => d.Align, opt => opt.MapFrom(s => ((DirectionType)s.Align).ToString().ToLower()));

            #endregion

            #region CronJob

            // Cron jobs, nodes and triggers also have write maps below. Cron logs have none, so
            // they are only read.
            CreateMap<CronJobEntity, ShortCronJobResource>();
            CreateMap<CronJobEntity, CronJobResource>();
            CreateMap<CronJobNodeEntity, CronJobNodeResource>();
            CreateMap<CronJobTriggerEntity, CronJobTriggerResource>();
            CreateMap<CronJobLogEntity, CronJobLogResource>();
            #endregion

            #endregion

            #region insert | update mapping

            #region DataType

            #endregion

            #region IdName

            // Write maps start here. Each turns a posted resource into an entity, mostly by name,
            // and ForMember is used where a read conversion must be undone.
            CreateMap<IdNameUnitResource, IdNameUnitEntity>();

            #endregion

            #region Department

            CreateMap<DepartmentAddResource, DepartmentEntity>();
            CreateMap<DepartmentUpdateResource, DepartmentEntity>();
            CreateMap<DepartmentResource, DepartmentEntity>();
            CreateMap<DepartmentImportResource, DepartmentEntity>();

            #endregion

            #region Role

            CreateMap<RoleResource, RoleEntity>();
            CreateMap<RoleUpdateResource, RoleEntity>();

            #endregion

            #region User

            CreateMap<UserResource, UserEntity>();
            CreateMap<UserAddResource, UserEntity>();
            CreateMap<UserUpdateResource, UserEntity>();
            CreateMap<UserImportResource, UserEntity>();

            #endregion

            #region Worksheet

            CreateMap<DataSheetResource, DataSheetEntity>();
            CreateMap<DataSheetUpdateResource, DataSheetEntity>();
            // This reverses the DataFieldEntity read map: Visible is restored from Invisible, and
            // CondId is stored as 1 or 0 from the flag. ExcelFormula is rebuilt from
            // RawExcelFormula through RemoveHtmlTag.
            CreateMap<DataFieldResource, DataFieldEntity>()
                .ForMember(d => d.Visible, opt => opt.MapFrom(s => !s.Invisible))
                .ForMember(d => d.ExcelFormula, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExcelFormula)))
                .ForMember(d => d.CondId, opt => opt.MapFrom(s => s.CondId ? 1 : 0));
            // Templates are written by name from the full, add, attribute and mobile attribute
            // resources. Among these template write maps, only the update resource renames a
            // member.
            CreateMap<TemplateResource, TemplateEntity>();
            CreateMap<TemplateAddResource, TemplateEntity>();
            CreateMap<TemplateAttributeResource, TemplateEntity>();
            CreateMap<TemplateMobileAttributeResource, TemplateEntity>();
            CreateMap<TemplateUpdateResource, TemplateEntity>()
                .ForMember(d => d.Owner, opt => opt.MapFrom(s => s.ParentId));
            // RawFilter and Filter are both taken from RawLockFilter: RawFilter as posted, and
            // Filter after RemoveHtmlTag.
            CreateMap<TemplateLockFilterResource, CommandEntity>()
                .ForMember(d => d.RawFilter, opt => opt.MapFrom(s => s.RawLockFilter))
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawLockFilter)));
            // A null FieldId is stored as 0.
            CreateMap<DataFieldSpecResource, DataFieldSpecEntity>()
                .ForMember(d => d.FieldId, opt => opt.MapFrom(s => s.FieldId ?? 0));
            // The raw member here is named SpecRawFilter, not RawSpecFilter, so renaming either
            // side needs this line updated.
            CreateMap<TemplateFieldSpecResource, TemplateFieldSpecEntity>()
                .ForMember(d => d.SpecFilter, opt => opt.MapFrom(s => RemoveHtmlTag(s.SpecRawFilter)));
            CreateMap<TemplateFieldExcelFormulaResource, DataFieldEntity>()
                .ForMember(d => d.ExcelFormula, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExcelFormula)));

            #endregion

            #region DataSpecSummary 

            CreateMap<DataSpecSummaryResource, DataSpecSummaryEntity>();

            #endregion

            #region DataSpecSerial 

            CreateMap<DataSpecSerialResource, DataSpecSerialEntity>();

            #endregion

            #region DataSpecCombo 

            // Besides the flag conversions, the flag SortOrder is also copied unchanged into the
            // entity's Sort member. The entity's SortOrder gets 1 for true and -1 for false, and
            // Filter is rebuilt from RawFilter.
            CreateMap<DataSpecComboResource, DataSpecComboEntity>()
                .ForMember(d => d.Sort, opt => opt.MapFrom(s => s.SortOrder))
                .ForMember(d => d.SortOrder, opt => opt.MapFrom(s => s.SortOrder ? 1 : -1))
                .ForMember(d => d.SourceType, opt => opt.MapFrom(s => s.SourceType ? 1 : 0))
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));
            CreateMap<DataSpecComboNodeResource, DataSpecComboNodeEntity>();
            // The add resource converts only SourceType and Filter; its other members copy by
            // name.
            CreateMap<DataSpecComboAddResource, DataSpecComboEntity>()
                .ForMember(d => d.SourceType, opt => opt.MapFrom(s => s.SourceType ? 1 : 0))
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));

            #endregion

            #region DataSpecSerialRule 

            CreateMap<DataSpecSerialRuleResource, DataSpecSerialRuleEntity>();

            #endregion

            #region DataSpecSwitch

            CreateMap<DataSpecSwitchResource, DataSpecSwitchEntity>();

            #endregion

            #region DataSpecCheck 

            // This follows the combo write map except that no Sort member is filled.
            CreateMap<DataSpecCheckResource, DataSpecCheckEntity>()
                .ForMember(d => d.SortOrder, opt => opt.MapFrom(s => s.SortOrder ? 1 : -1))
                .ForMember(d => d.SourceType, opt => opt.MapFrom(s => s.SourceType ? 1 : 0))
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));
            CreateMap<DataSpecCheckNodeResource, DataSpecCheckNodeEntity>();
            // The add resource for checks converts SortOrder too, unlike the combo add map.
            CreateMap<DataSpecCheckAddResource, DataSpecCheckEntity>()
                .ForMember(d => d.SortOrder, opt => opt.MapFrom(s => s.SortOrder ? 1 : -1))
                .ForMember(d => d.SourceType, opt => opt.MapFrom(s => s.SourceType ? 1 : 0))
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));


            #endregion

            #region DataSpecList

            // The list, tree, view and formula write maps in this region rebuild Filter,
            // Expression and Condition from their Raw members through RemoveHtmlTag.
            CreateMap<DataSpecListResource, DataSpecListEntity>()
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));
            // OrderBy goes back into SortOrder, the inverse of the read rename.
            CreateMap<DataSpecListFieldResource, DataSpecListFieldEntity>()
                .ForMember(d => d.SortOrder, opt => opt.MapFrom(s => s.OrderBy))
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)));
            CreateMap<SourceTableResource, DataSpecListSourceEntity>();
            CreateMap<SourceRelationResource, DataSpecListRelationEntity>()
                .ForMember(d => d.Condition, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawCondition)));

            #endregion

            #region DataSpecTree

            CreateMap<DataSpecTreeResource, DataSpecTreeEntity>()
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));
            CreateMap<DataSpecTreeFieldResource, DataSpecTreeFieldEntity>()
                .ForMember(d => d.SortOrder, opt => opt.MapFrom(s => s.OrderBy))
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)));
            CreateMap<SourceTableResource, DataSpecTreeSourceEntity>();
            CreateMap<SourceRelationResource, DataSpecTreeRelationEntity>()
                .ForMember(d => d.Condition, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawCondition)));

            #endregion

            #region TemplatePermission

            CreateMap<ShortTemplatePermissionResource, TemplatePermissionEntity>();
            CreateMap<TemplateComposePermissionResource, TemplatePermissionEntity>();

            #endregion

            #region WriteFormula

            // A null ApplyTime is stored as 0. Activities go back into ActivityIdList as TryToJson
            // text, which the read map parses with TryParseAsInt32Array.
            CreateMap<WriteFormulaResource, WriteFormulaEntity>()
                .ForMember(d => d.ApplyTime, opt => opt.MapFrom(s => s.ApplyTime ?? 0))
                .ForMember(d => d.ActivityIdList, opt => opt.MapFrom(s => s.Activities.TryToJson()))
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));

            CreateMap<WriteFormulaFieldResource, WriteFormulaFieldEntity>()
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)));

            CreateMap<SourceTableResource, WriteFormulaSourceEntity>();

            CreateMap<SourceRelationResource, WriteFormulaRelationEntity>()
                .ForMember(d => d.Condition, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawCondition)));

            // The short write formula converts no Raw member and no Activities; its members copy
            // by name.
            CreateMap<ShortWriteFormulaResource, WriteFormulaEntity>();

            #endregion

            #region QueryFormula

            // A null TableId is stored as 0. The other conversions match the write formula map.
            CreateMap<QueryFormulaResource, QueryFormulaEntity>()
                .ForMember(d => d.TableId, opt => opt.MapFrom(s => s.TableId ?? 0))
                .ForMember(d => d.ActivityIdList, opt => opt.MapFrom(s => s.Activities.TryToJson()))
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));

            CreateMap<QueryFormulaFieldResource, QueryFormulaFieldEntity>()
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)));

            CreateMap<SourceTableResource, QueryFormulaSourceEntity>();

            CreateMap<SourceRelationResource, QueryFormulaRelationEntity>()
                .ForMember(d => d.Condition, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawCondition)));

            CreateMap<ShortQueryFormulaResource, QueryFormulaEntity>();

            #endregion

            #region WorkFlow

            CreateMap<WorkFlowResource, WorkFlowEntity>();
            CreateMap<IdNameUnitResource, WorkFlowActivityAttribute>();
            // This undoes the activity read map. Each area list splits into an id member via
            // WorkFlowActivityId and a name member via WorkFlowActivityName, and User fills only
            // UserId. MessageSpec and RollbackSpec give their Id, AlertUnit is multiplied by 3600,
            // and a null ExecRightType is stored as 0.
            CreateMap<WorkFlowActivityResource, WorkFlowActivityEntity>()
                .ForMember(d => d.Id, opt => opt.MapFrom(s => s.Key))
                .ForMember(d => d.Name, opt => opt.MapFrom(s => s.Text))
                .ForMember(d => d.Color, opt => opt.MapFrom(s => s.Fill))
                .ForMember(d => d.Location, opt => opt.MapFrom(s => s.Loc))
                .ForMember(d => d.OperAreaId, opt => opt.MapFrom(s => WorkFlowActivityId(s.OperArea)))
                .ForMember(d => d.OperAreaName, opt => opt.MapFrom(s => WorkFlowActivityName(s.OperArea)))
                .ForMember(d => d.ViewAreaId, opt => opt.MapFrom(s => WorkFlowActivityId(s.ViewArea)))
                .ForMember(d => d.ViewAreaName, opt => opt.MapFrom(s => WorkFlowActivityName(s.ViewArea)))
                .ForMember(d => d.NoteAreaId, opt => opt.MapFrom(s => WorkFlowActivityId(s.NoteArea)))
                .ForMember(d => d.NoteAreaName, opt => opt.MapFrom(s => WorkFlowActivityName(s.NoteArea)))
                .ForMember(d => d.CarbonCopyId, opt => opt.MapFrom(s => WorkFlowActivityId(s.CarbonCopy)))
                .ForMember(d => d.CarbonCopyName, opt => opt.MapFrom(s => WorkFlowActivityName(s.CarbonCopy)))
                .ForMember(d => d.RoleId, opt => opt.MapFrom(s => WorkFlowActivityId(s.Role)))
                .ForMember(d => d.RoleName, opt => opt.MapFrom(s => WorkFlowActivityName(s.Role)))
                .ForMember(d => d.UserId, opt => opt.MapFrom(s => WorkFlowActivityId(s.User)))
                .ForMember(d => d.OrgType, opt => opt.MapFrom(s => WorkFlowActivityOrgType(s.OrgType)))
                .ForMember(d => d.ExecRightType, opt => opt.MapFrom(s => s.ExecRightType ?? 0))
                .ForMember(d => d.MessageSpecId, opt => opt.MapFrom(s => s.MessageSpec.Id))
                .ForMember(d => d.RollbackSpecId, opt => opt.MapFrom(s => s.RollbackSpec.Id))
                .ForMember(d => d.Formula, opt => opt.MapFrom(s => s.Formula.TryToJson()))
                .ForMember(d => d.AlertUnit, opt => opt.MapFrom(s => s.AlertUnit * 3600));
            // Key, Text, From and To go back into Id, Name, PrevId and NextId, and Condition is
            // rebuilt from RawCondition.
            CreateMap<WorkFlowDirectionResource, WorkFlowDirectionEntity>()
                .ForMember(d => d.Name, opt => opt.MapFrom(s => s.Text))
                .ForMember(d => d.PrevId, opt => opt.MapFrom(s => s.From))
                .ForMember(d => d.NextId, opt => opt.MapFrom(s => s.To))
                .ForMember(d => d.Id, opt => opt.MapFrom(s => s.Key))
                .ForMember(d => d.Condition, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawCondition)));
            CreateMap<WorkFlowUpdateResource, WorkFlowEntity>()
                .ForMember(d => d.Owner, opt => opt.MapFrom(s => s.ParentId));
            CreateMap<WorkFlowDataTransferResource, WorkFlowDataTransferEntity>();
            CreateMap<WorkFlowAddResource, WorkFlowEntity>();

            CreateMap<WorkFlowAttributeResource, WorkFlowEntity>();

            #endregion

            #region WorkFlowPermission

            CreateMap<WorkFlowPermissionResource, WorkFlowPermissionEntity>();
            CreateMap<WorkFlowPermissionGroupResource, WorkFlowPermissionGroup>();

            #endregion

            #region View

            CreateMap<ViewResource, ViewEntity>()
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));
            CreateMap<ViewFieldResource, ViewFieldEntity>()
                .ForMember(d => d.SortOrder, opt => opt.MapFrom(s => s.OrderBy))
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)));
            CreateMap<SourceTableResource, ViewSourceEntity>();
            CreateMap<SourceRelationResource, ViewSourceRelationEntity>()
                .ForMember(d => d.Condition, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawCondition)));

            // Combined views are written by name. Only fill expressions and source filters are
            // rebuilt from Raw members.
            CreateMap<ViewCombineResource, ViewCombineEntity>();
            CreateMap<ViewCombineFieldResource, ViewCombineFieldEntity>();
            CreateMap<ViewCombineFillResource, ViewCombineFillEntity>()
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)));
            CreateMap<ViewCombineSourceResource, ViewCombineSourceEntity>()
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));

            #endregion

            #region LinkServer

            CreateMap<LinkServerResource, LinkedServerEntity>();
            CreateMap<LinkServerObjectResource, LinkServerObjectRegistration>();
            CreateMap<LinkServerObjectColumnResource, LinkServerObjectColumns>();
            CreateMap<LinkServerObjectCollectionResource, LinkServerObjectRegistration>()
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));

            #endregion

            #region Control

            CreateMap<ControlResource, ControlEntity>()
                .ForMember(d => d.ActivityIdList, opt => opt.MapFrom(s => s.Activities.TryToJson()))
                .ForMember(d => d.OperateFields, opt => opt.MapFrom(s => s.OperateFields.TryToJson()));
            CreateMap<SourceTableResource, ControlSourceEntity>();
            CreateMap<SourceRelationResource, ControlSourceRelationEntity>()
                .ForMember(d => d.Condition, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawCondition)));
            // The control update resource maps in both directions by name.
            CreateMap<ControlUpdateResource, ControlEntity>();
            CreateMap<ControlEntity, ControlUpdateResource>();

            #endregion

            #region StoredProcedure

            CreateMap<StoredProcedureResource, StoredProcedureEntity>()
                .ForMember(d => d.ActivityId, opt => opt.MapFrom(s => s.Activities.TryToJson()));
            CreateMap<StoredProcedureParamResource, StoredProcedureParamEntity>()
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)));
            CreateMap<StoredProcedureUpdateResource, StoredProcedureEntity>();

            #endregion

            #region Message

            CreateMap<MessageResource, MessageEntity>();

            #endregion

            #region Classification

            CreateMap<ClassificationResource, ClassificationEntity>();
            CreateMap<ClassificationNodeResource, ClassificationNodeEntity>()
                .ForMember(d => d.ValueFieldId, opt => opt.MapFrom(s => s.ValueFieldId ?? 0))
                .ForMember(d => d.OrderFieldId, opt => opt.MapFrom(s => s.OrderFieldId ?? 0));

            #endregion

            #region TemplateConnect

            CreateMap<TemplateConnectResource, TemplateConnectEntity>()
                .ForMember(d => d.Nodes,
                    opt => opt.MapFrom(s => s.Nodes.Concat(s.LinkNodes)));
            CreateMap<TemplateConnectNodeResource, TemplateConnectNodeEntity>()
                .ForMember(d => d.FromField, opt => opt.MapFrom(s => s.FromField ?? 0));
            CreateMap<ShortTemplateConnectResource, TemplateConnectEntity>();

            #endregion

            #region TemplateHyperLink

            CreateMap<TemplateConnectResource, TemplateHyperLinkEntity>();
            CreateMap<TemplateConnectNodeResource, TemplateHyperLinkNodeEntity>()
                .ForMember(d => d.FromField, opt => opt.MapFrom(s => s.FromField ?? 0));
            CreateMap<ShortTemplateConnectResource, TemplateHyperLinkEntity>();

            #endregion

            #region DataFieldCondition

            // Expression is rebuilt from RawExpression, and a null Seq is stored as 0.
            CreateMap<DataFieldConditionResource, DataFieldConditionEntity>()
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)))
                .ForMember(d => d.Seq, opt => opt.MapFrom(s => s.Seq ?? 0));

            #endregion

            #region Warning

            // Receiver goes back to comma-joined text, for example [3, 7] becomes "3,7". A null
            // list stays null rather than becoming an empty string. Filter is rebuilt from
            // RawFilter.
            CreateMap<WarningResource, WarningEntity>()
                .ForMember(d => d.Receiver, opt => opt.MapFrom(s => s.Receiver == null ? null : string.Join(",", s.Receiver)))
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));
            CreateMap<SourceTableResource, WarningSourceEntity>();
            CreateMap<SourceRelationResource, WarningSourceRelationEntity>()
                .ForMember(d => d.Condition, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawCondition)));
            CreateMap<WarningUpdateResource, WarningEntity>();
            CreateMap<WarningFieldResource, WarningFieldEntity>()
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)));

            #endregion

            #region TemplateAction

            CreateMap<ShortTemplateActionResource, TemplateActionEntity>();
            // A null ApplyTiming is stored as 0.
            CreateMap<TemplateActionResource, TemplateActionEntity>()
                .ForMember(d => d.ApplyTiming, opt => opt.MapFrom(s => s.ApplyTiming ?? 0));
            CreateMap<TemplateActionNodeResource, TemplateActionNodeEntity>()
                .ForMember(d => d.Condition, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawCondition)));
            CreateMap<StoredProcedureParamResource, TemplateActionNodeParamEntity>()
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)));

            #endregion

            #region TemplateCode

            CreateMap<TemplateCodeResource, TemplateCodeEntity>();
            // Null FromField and DestField are stored as 0.
            CreateMap<TemplateCodeNodeResource, TemplateCodeNodeEntity>()
                .ForMember(d => d.FromField, opt => opt.MapFrom(s => s.FromField ?? 0))
                .ForMember(d => d.DestField, opt => opt.MapFrom(s => s.DestField ?? 0));

            #endregion

            #region Strategy

            CreateMap<StrategyResource, StrategyEntity>();
            // ParentId goes back into Owner, the inverse of the strategy update read map.
            CreateMap<StrategyUpdateResource, StrategyEntity>()
                .ForMember(d => d.Owner, opt => opt.MapFrom(s => s.ParentId));
            CreateMap<StrategyChartResource, StrategyChartEntity>();

            CreateMap<StrategyChartSourceResource, StrategyChartSourceEntity>()
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));

            CreateMap<StrategyChartSourceFieldResource, StrategyChartSourceFieldEntity>()
                .ForMember(d => d.SortOrder, opt => opt.MapFrom(s => s.OrderBy))
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)));

            CreateMap<SourceTableResource, StrategyChartSourceTableEntity>();

            CreateMap<SourceRelationResource, StrategyChartSourceRelationEntity>()
                .ForMember(d => d.Condition, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawCondition)));

            // Sort order rows rename OrderBy back to SortOrder.
            CreateMap<StrategyChartSourceSortOrderResource, StrategyChartSourceSortOrderEntity>()
                .ForMember(d => d.SortOrder, opt => opt.MapFrom(s => s.OrderBy));

            CreateMap<StrategyDataSpecResource, StrategyDataSpecEntity>();

            CreateMap<StrategyLinkResource, StrategyLinkEntity>();

            CreateMap<StrategyLinkTargetResource, StrategyLinkTargetEntity>()
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));

            CreateMap<StrategyLinkTargetNodeResource, StrategyLinkTargetNodeEntity>();

            CreateMap<StrategyPermissionResource, StrategyPermissionEntity>();
            CreateMap<StrategyPermissionGroupResource, StrategyPermissionGroup>();

            #endregion

            #region Information

            // Receiver goes through WorkFlowActivityId, while Content and Filter are rebuilt from
            // their Raw members through RemoveHtmlTag. OrgType passes through
            // WorkFlowActivityOrgType in both directions, and a null ApplyTime is stored as 0.
            CreateMap<InformationResource, InformationEntity>()
                .ForMember(d => d.ApplyTime, opt => opt.MapFrom(s => s.ApplyTime ?? 0))
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)))
                .ForMember(d => d.Receiver, opt => opt.MapFrom(s => WorkFlowActivityId(s.Receiver)))
                .ForMember(d => d.Content, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawContent)))
                .ForMember(d => d.OrgType, opt => opt.MapFrom(s => WorkFlowActivityOrgType(s.OrgType)));
            CreateMap<InformationFieldResource, InformationFieldEntity>()
                .ForMember(d => d.Expression, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExpression)));

            CreateMap<ShortInformationResource, InformationEntity>();

            #endregion

            #region TemplateEmail

            CreateMap<TemplateLabelResource, TemplateLabelEntity>();
            CreateMap<EmailResource, EmailEntity>();
            // Password is ignored on read, so an EmailResource built from an entity holds its
            // type's default Password.
            CreateMap<EmailEntity, EmailResource>().ForMember(d => d.Password, opt => opt.Ignore());
            // Subject, Body and Filter are rebuilt from their Raw members. Address and Copy pass
            // through WorkFlowActivityId, mirroring the read map that fills them from AddressName
            // and CopyName.
            CreateMap<TemplateEmailResource, TemplateEmailEntity>()
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)))
                .ForMember(d => d.Subject, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawSubject)))
                .ForMember(d => d.Body, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawBody)))
                .ForMember(d => d.Address, opt => opt.MapFrom(s => WorkFlowActivityId(s.Address)))
                .ForMember(d => d.Copy, opt => opt.MapFrom(s => WorkFlowActivityId(s.Copy)))
                .ForMember(d => d.ActivityIdList, opt => opt.MapFrom(s => s.Activities.TryToJson()));

            CreateMap<ShortTemplateEmailResource, TemplateEmailEntity>();

            #endregion

            #region Category

            CreateMap<CategoryAddResource, CategoryEntity>();
            CreateMap<CategoryUpdateResource, CategoryEntity>();

            #endregion

            #region TemplateMobileEntity

            CreateMap<TemplateMobileResource, TemplateMobileEntity>();

            #endregion

            #region TemplateMobileStyleEntity

            CreateMap<TemplateMobileStyleResource, TemplateMobileStyleEntity>();

            #endregion

            #region TemplateMobileLayoutEntity

            // Position text is passed to TryParseDirection for the stored value, the inverse of
            // the DirectionType name conversion on read.
            CreateMap<TemplateMobileLayoutResource, TemplateMobileLayoutEntity>()
                .ForMember(d => d.ImgPosition, opt => opt.MapFrom(s => s.ImgPosition.TryParseDirection()))
                .ForMember(d => d.Position, opt => opt.MapFrom(s => s.Position.TryParseDirection()));

            #endregion

            #region TemplateMobileFieldEntity

            CreateMap<TemplateMobileFieldResource, TemplateMobileFieldEntity>()
                .ForMember(d => d.TitlePosition, opt => opt.MapFrom(s => s.TitlePosition.TryParseDirection()))
                .ForMember(d => d.Align, opt => opt.MapFrom(s => s.Align.TryParseDirection()));

            #endregion

            #region DataSheetMobileEntity

            CreateMap<ShortDataSheetMobileResource, DataSheetEntity>();

            #endregion

            #region DataFieldMobileEntity

            CreateMap<ShortDataFieldMobileResource, DataFieldEntity>()
                .ForMember(d => d.ExcelFormula, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawExcelFormula)));

            #endregion

            #region ShortTemplateMobileEntity

            CreateMap<ShortTemplateMobileResource, TemplateMobileEntity>();

            #endregion

            #region ShortTemplateMobileStyleEntity

            CreateMap<ShortTemplateMobileStyleResource, TemplateMobileStyleEntity>();

            #endregion

            #region ShortTemplateMobileLayoutEntity

            // Short layout and field resources write their positions through TryParseDirection,
            // like the full ones.
            CreateMap<ShortTemplateMobileLayoutResource, TemplateMobileLayoutEntity>()
                .ForMember(d => d.ImgPosition, opt => opt.MapFrom(s => s.ImgPosition.TryParseDirection()))
                .ForMember(d => d.Position, opt => opt.MapFrom(s => s.Position.TryParseDirection()));

            #endregion

            #region ShortTemplateMobileFieldEntity

            CreateMap<ShortTemplateMobileFieldResource, TemplateMobileFieldEntity>()
                .ForMember(d => d.TitlePosition, opt => opt.MapFrom(s => s.TitlePosition.TryParseDirection()))
                .ForMember(d => d.Align, opt => opt.MapFrom(s => s.Align.TryParseDirection()));

            #endregion

            #region CronJob

            CreateMap<CronJobResource, CronJobEntity>();
            CreateMap<ShortCronJobResource, CronJobEntity>();
            CreateMap<CronJobNodeResource, CronJobNodeEntity>();
            CreateMap<CronJobTriggerResource, CronJobTriggerEntity>();

            #endregion

            #endregion

            #region Guids relation

            // Commands map in both directions. The write map rebuilds Filter from RawFilter.
            CreateMap<CommandEntity, CommandResource>();
            CreateMap<CommandResource, CommandEntity>()
                .ForMember(d => d.Filter, opt => opt.MapFrom(s => RemoveHtmlTag(s.RawFilter)));

            CreateMap<LoginProviderEntity, LoginProviderResource>();
            CreateMap<LoginProviderResource, LoginProviderEntity>();

            #endregion

            #region CallSub mapping

            // API servers, calls, parameters, mappings, binding environments and binding variables
            // map by name in both directions with no conversions.
            CreateMap<ApiServerEntity, ApiServerResource>();
            CreateMap<ApiCallEntity, ApiCallResource>();
            CreateMap<ApiCallParameterEntity, ApiCallParameterResource>();
            CreateMap<ApiCallMappingEntity, ApiCallMappingResource>();
            CreateMap<BindingEnvironmentEntity, BindingEnvironmentResource>();
            CreateMap<BindingVariableEntity, BindingVariableResource>();

            CreateMap<ApiServerResource, ApiServerEntity>();
            CreateMap<ApiCallResource, ApiCallEntity>();
            CreateMap<ApiCallParameterResource, ApiCallParameterEntity>();
            CreateMap<ApiCallMappingResource, ApiCallMappingEntity>();
            CreateMap<BindingEnvironmentResource, BindingEnvironmentEntity>();
            CreateMap<BindingVariableResource, BindingVariableEntity>();

            #endregion

            #region ApiBrowse

            // Templates can also appear as short items. SheetType is ignored, so this map leaves
            // it at its default.
            CreateMap<TemplateEntity, ShortItemResource>()
                .ForMember(contact => contact.SheetType, opt => opt.Ignore());
            #endregion
        }
    }
}
