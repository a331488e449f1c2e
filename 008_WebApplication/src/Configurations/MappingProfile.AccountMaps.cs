/*
 * Registers AutoMapper conversions between API resource objects and domain entities in the
 * MappingProfile constructor. Account dates going out to resources become dd/MM/yyyy text, and
 * dates coming in are parsed from that same layout. Direction names in text are parsed into
 * DirectionType values, and list properties are flattened into comma-separated strings on the
 * entities. AutoMapper reads these maps when the profile is registered, before any mapping runs.
 */
using AutoMapper;
using Newtonsoft.Json;
using System;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Resources;

namespace WebApplication.Configurations
{
    public partial class MappingProfile : Profile
    {
        /// <summary>
        /// Each CreateMap call defines one mapping direction; properties not named in a ForMember
        /// are matched by name.
        /// </summary>
        public MappingProfile()
        {
            // Non-empty text is parsed with the current culture, written as yyyy-MM-dd, reparsed
            // as en-GB and formatted day first. For example, "2024-03-05" becomes "05/03/2024",
            // while null or empty text becomes an empty string.
            CreateMap<AccountLicenseEntity, AccountLicenseResource>()
                .ForMember(dest => dest.StartDate, opt => opt.AddTransform<string>(In => (!string.IsNullOrEmpty(In) ? string.Format("{0:dd/MM/yyyy}", Convert.ToDateTime(Convert.ToDateTime(In).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture), new System.Globalization.CultureInfo("en-GB"))) : string.Empty)))
                .ForMember(dest => dest.ExpireDate, opt => opt.AddTransform<string>(In => (!string.IsNullOrEmpty(In) ? string.Format("{0:dd/MM/yyyy}", Convert.ToDateTime(Convert.ToDateTime(In).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture), new System.Globalization.CultureInfo("en-GB"))) : string.Empty)));

            // Ignoring CreateDate and CreateBy means these two entity values are never taken from
            // the incoming resource.
            CreateMap<ActivityResource, ActivityEntity>()
                .ForMember(dest => dest.CreateDate, opt => opt.Ignore())
                .ForMember(dest => dest.CreateBy, opt => opt.Ignore());

            // The text must match dd/MM/yyyy exactly, so "05/03/2024" is read as 5 March 2024. Any
            // other layout makes ParseExact throw a FormatException.
            CreateMap<AccountResource, AccountEntity>()
                .ForMember(dest => dest.StartDate, opt => opt.AddTransform<string>(In => DateTime.ParseExact(In, "dd/MM/yyyy", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"))))
                .ForMember(dest => dest.ExpireDate, opt => opt.AddTransform<string>(In => DateTime.ParseExact(In, "dd/MM/yyyy", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"))))
                .ForMember(dest => dest.CreateDate, opt => opt.Ignore());

            // Dates are reformatted the same way as on the license map, and Status has its
            // surrounding whitespace trimmed.
            CreateMap<AccountEntity, AccountResource>()
                .ForMember(dest => dest.StartDate, opt => opt.AddTransform<string>(In => (!string.IsNullOrEmpty(In) ? string.Format("{0:dd/MM/yyyy}", Convert.ToDateTime(Convert.ToDateTime(In).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture), new System.Globalization.CultureInfo("en-GB"))) : string.Empty)))
                .ForMember(dest => dest.ExpireDate, opt => opt.AddTransform<string>(In => (!string.IsNullOrEmpty(In) ? string.Format("{0:dd/MM/yyyy}", Convert.ToDateTime(Convert.ToDateTime(In).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture), new System.Globalization.CultureInfo("en-GB"))) : string.Empty)))
                .ForMember(dest => dest.Status, opt => opt.AddTransform<string>(In => In.Trim()));

            // These two maps copy properties by matching names only.
            CreateMap<ModuleResource, ModuleEntity>();
            CreateMap<LookUpResource, LookUpEntity>();

            // Enum.Parse ignores case here, and text that names no DirectionType member throws.
            CreateMap<TemplateMobileLayoutResource, TemplateMobileLayoutEntity>()
                .ForMember(dest => dest.ImgPosition, opt => opt.MapFrom(s => (DirectionType)Enum.Parse(typeof(DirectionType), s.ImgPosition, true)))
                .ForMember(dest => dest.Position, opt => opt.MapFrom(s => (DirectionType)Enum.Parse(typeof(DirectionType), s.Position, true)));

            // Title position and alignment text are parsed into DirectionType values the same way.
            CreateMap<TemplateMobileFieldResource, TemplateMobileFieldEntity>()
                .ForMember(dest => dest.TitlePosition, opt => opt.MapFrom(s => (DirectionType)Enum.Parse(typeof(DirectionType), s.TitlePosition, true)))
                .ForMember(dest => dest.Align, opt => opt.MapFrom(s => (DirectionType)Enum.Parse(typeof(DirectionType), s.Align, true)));

            // This short field resource maps onto the same entity with the same enum parsing.
            CreateMap<ShortTemplateMobileFieldResource, TemplateMobileFieldEntity>()
               .ForMember(dest => dest.TitlePosition, opt => opt.MapFrom(s => (DirectionType)Enum.Parse(typeof(DirectionType), s.TitlePosition, true)))
               .ForMember(dest => dest.Align, opt => opt.MapFrom(s => (DirectionType)Enum.Parse(typeof(DirectionType), s.Align, true)));

            // This short layout resource fills the full layout entity.
            CreateMap<ShortTemplateMobileLayoutResource, TemplateMobileLayoutEntity>()
                .ForMember(dest => dest.ImgPosition, opt => opt.MapFrom(s => (DirectionType)Enum.Parse(typeof(DirectionType), s.ImgPosition, true)))
                .ForMember(dest => dest.Position, opt => opt.MapFrom(s => (DirectionType)Enum.Parse(typeof(DirectionType), s.Position, true)));

            // The Id of each OperateField item is joined with commas, so Ids 3 and 7 give "3,7"; a
            // null list gives an empty string.
            CreateMap<ControlResource, ControlEntity>()
                 .ForMember(dest => dest.OperateField, opt => opt.MapFrom(s => s.OperateField != null ? string.Join(',', s.OperateField.Select(e => e.Id.ToString())) : string.Empty));

            // Each activity's string form is joined with commas into one column value.
            CreateMap<StoredProcedureResource, StoredProcedureEntity>()
                .ForMember(dest => dest.Activities, opt => opt.MapFrom(s => string.Join(',', s.Activities)));

            // Receivers are stored as one comma-separated string.
            CreateMap<WarningResource, WarningEntity>()
                .ForMember(dest => dest.Receiver, opt => opt.MapFrom(s => string.Join(',', s.Receiver)));

            // Email template activities are flattened the same way as stored-procedure activities.
            CreateMap<TemplateEmailResource, TemplateEmailEntity>()
                .ForMember(dest => dest.Activities, opt => opt.MapFrom(s => string.Join(',', s.Activities)));
        }
    }
}
