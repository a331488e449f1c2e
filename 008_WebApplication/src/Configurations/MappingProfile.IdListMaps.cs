/*
 * Converts between entities that store id lists as delimited text and resources that carry them as
 * integer lists. Entity-to-resource maps split the text into ints. Resource-to-entity maps join
 * the list back with commas. The constructor registers all maps, so AutoMapper picks them up when
 * the profile is loaded.
 */
using AutoMapper;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Resources;

namespace WebApplication.Configurations
{
    public partial class MappingProfile : Profile
    {
        public MappingProfile()
        {
            // Receiver is trimmed, split on spaces and commas with empty pieces dropped, then each
            // piece goes through int.Parse. For example, " 4, 9 12" gives [4, 9, 12]. A piece that
            // is not an integer, such as "a", makes int.Parse throw a FormatException.
            CreateMap<WarningEntity, WarningResource>()
                .ForMember(opt => opt.EmailReceivers,
                    opt => opt.MapFrom(e =>
                        e.Receiver.Trim().Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select<string, int>(int.Parse).ToList()));

            CreateMap<TemplateStyleActionEntity, TemplateStyleActionResource>()
                .ForMember(opt => opt.Activities,
                    opt => opt.MapFrom(e => e.ActivityIdList.Trim().Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select<string, int>(int.Parse).ToList()));

            CreateMap<TemplateStyleActionEntity, ShortStyleActionWebResource>()
                .ForMember(opt => opt.Activities,
                    opt => opt.MapFrom(e => e.ActivityIdList.Trim().Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select<string, int>(int.Parse).ToList()));

            // The reverse direction writes commas only. So "3 7" read in becomes [3, 7] and is
            // written back as "3,7", which the split above still reads the same way.
            CreateMap<TemplateStyleActionResource, TemplateStyleActionEntity>()
                .ForMember(opt => opt.ActivityIdList,
                    opt => opt.MapFrom(s => string.Join(',', s.Activities)));

            CreateMap<TemplateEmailEntity, TemplateEmailResource>()
                .ForMember(opt => opt.Activities,
                    opt => opt.MapFrom(e => e.ActivityIdList.Trim().Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select<string, int>(int.Parse).ToList()));

            CreateMap<WriteFormulaResource, WriteFormulaEntity>()
                .ForMember(opt => opt.ActivityIdList,
                    opt => opt.MapFrom(s => string.Join(',', s.Activities)));

            CreateMap<QueryFormulaResource, QueryFormulaEntity>()
                .ForMember(opt => opt.ActivityIdList,
                    opt => opt.MapFrom(s => string.Join(',', s.Activities)));

            // MessageSpecId is stored as its string form, or as null when it is absent. Each list
            // member, including Formula, is joined with commas.
            CreateMap<WorkFlowActivityResource, WorkFlowActivityEntity>()
                .ForMember(opt => opt.InputMessageSpecIdList,
                    opt => opt.MapFrom(s => s.MessageSpecId != null ? s.MessageSpecId.ToString():null))
                .ForMember(opt => opt.ActivityIdList,
                    opt => opt.MapFrom(s => string.Join(',', s.ActivityIdList)))
                .ForMember(opt => opt.UserIdList,
                    opt => opt.MapFrom(s => string.Join(',', s.UserIdList)))
                .ForMember(opt => opt.RoleIdList,
                    opt => opt.MapFrom(s => string.Join(',', s.RoleIdList)))
                .ForMember(opt => opt.Formula,
                    opt => opt.MapFrom(s => string.Join(',', s.Formula)));

            // Only the resource-to-entity direction is defined here. Activities are joined into
            // TriggerActivityIdList.
            CreateMap<ControlResource, ControlEntity>()
                .ForMember(opt => opt.TriggerActivityIdList,
                    opt => opt.MapFrom(s => string.Join(',', s.Activities)));
        }
    }
}
