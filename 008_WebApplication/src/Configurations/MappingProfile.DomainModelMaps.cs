/*
 * Registers AutoMapper maps, in the profile's constructor, between domain models, entities, view
 * models and resources. Maps into entities flatten integer sequences into comma-separated strings.
 * Maps into resources parse those strings back into integer lists. Several resource maps also turn
 * a stored zero into null for optional ids, and one map splits a node collection by node type.
 */
using AutoMapper;
using System;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Resources;

namespace WebApplication.Configurations
{
    public partial class MappingProfile : Profile
    {
        public MappingProfile()
        {
            CreateMap<WriteFormulaDomainModel, WriteFormulaEntity>();
            // The string.Join calls turn the source sequences into comma-separated strings before
            // they are assigned to the entity.
            CreateMap<DomainModels.WorkFlowActivityDomainModel, WorkFlowActivityEntity>()
                .ForMember(dest => dest.ShowFormula, opt => opt.MapFrom(e => string.Join(",", e.ShowFormula)))
                .ForMember(dest => dest.Formula, opt => opt.MapFrom(e => string.Join(",", e.Formula)))
                .ForMember(dest => dest.FunctionColumn, opt => opt.MapFrom(e => string.Join(",", e.FunctionColumn)));

            // Matching members are copied, but WorkFlowRunId is forced to 0, Publish and Draft to
            // false, and Version to an empty string, so the result never carries those values from
            // the source.
            CreateMap<WorkFlowViewModel, WorkFlowRunViewModel>()
                .ForMember(dest => dest.WorkFlowRunId, opt => opt.MapFrom(e => 0))
                .ForMember(dest => dest.Publish, opt => opt.MapFrom(e => false))
                .ForMember(dest => dest.Draft, opt => opt.MapFrom(e => false))
                .ForMember(dest => dest.Version, opt => opt.MapFrom(e => string.Empty));
            CreateMap<DomainModels.RemindDomainModel, RemindEntity>();
            CreateMap<StoryBoardDomainModel, StoryBoardEntity>();
            CreateMap<StoryBoardDomainModel, StoryBoardResource>();
            
            CreateMap<QueryFormulaDomainModel, QueryFormulaEntity>();
            // Trimming spaces and commas from both ends and then dropping empty entries means "
            // 3,5, " yields [3, 5]; an entry that is not an integer makes int.Parse throw during
            // mapping.
            CreateMap<QueryFormulaEntity, QueryFormulaResource>()
                .ForMember(dest => dest.QueryFormulaItems, opt => opt.MapFrom(e => e.ActivityIdList.Trim(new char[] { ' ', ',' }).Split(",", StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList()));


            CreateMap<WriteFormulaEntity, WriteFormulaResource>()
                .ForMember(dest => dest.WriteFormulaItems, opt => opt.MapFrom(e => e.ActivityIdList.Trim(new char[] { ' ', ',' }).Split(",", StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList()));

            // The same trim, split and parse runs on each of the three columns, reversing the
            // string.Join done in the domain-to-entity map.
            CreateMap<WorkFlowActivityEntity, WorkFlowActivityResource>()
                .ForMember(dest => dest.ShowFormula, opt => opt.MapFrom(e => e.ShowFormula.Trim(new char[] { ' ', ',' }).Split(",", StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList()))
                .ForMember(dest => dest.Formula, opt => opt.MapFrom(e => e.Formula.Trim(new char[] { ' ', ',' }).Split(",", StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList()))
                .ForMember(dest => dest.FunctionColumn, opt => opt.MapFrom(e => e.FunctionColumn.Trim(new char[] { ' ', ',' }).Split(",", StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList()));

            // No trim happens before the split here, so only empty entries are skipped; "3,,5"
            // gives [3, 5].
            CreateMap<ControlEntity, ControlResource>()
                .ForMember(dest => dest.ControlInFormula, opt => opt.MapFrom(e => e.ActivityIdList.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList()));


            // Same split-and-parse as the control map, but the source member is ActivityId.
            CreateMap<StoredProcedureEntity, StoredProcedureResource>()
                .ForMember(dest => dest.StoredProcedureInFormula, opt => opt.MapFrom(e => e.ActivityId.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList()));

            // A stored zero becomes null and any other value is kept, so 0 gives null and 7 gives
            // 7.
            CreateMap<ClassificationNodeEntity, ClassificationNodeResource>()
                .ForMember(s => s.ValueFieldId, opt=> opt.MapFrom(s => s.ValueFieldId == 0 ? (int?)null : s.ValueFieldId ))
                .ForMember(s => s.OrderFieldId, opt=> opt.MapFrom(s => s.OrderFieldId == 0 ? (int?)null : s.OrderFieldId ));

            // Nodes are sorted by comparing Type with the enum's integer values; a node of any
            // other type lands in neither list.
            CreateMap<TemplateConnectEntity, TemplateConnectResource>()
                .ForMember(s => s.InputNodes, opt => opt.MapFrom(s => s.Nodes.Where(e => e.Type == (int)ConnectNodeTypeEnum.Input)))
                .ForMember(s => s.FormulaNodes, opt => opt.MapFrom(s => s.Nodes.Where(e => e.Type == (int)ConnectNodeTypeEnum.Formula)));

            // Same zero-to-null rule as above, applied to FromField.
            CreateMap<TemplateHyperLinkNodeEntity, TemplateConnectNodeResource>()
                .ForMember(s => s.FromField, opt=> opt.MapFrom(s => s.FromField == 0 ? (int?)null : s.FromField ));
        }
    }
}
