/*
 * Partial AutoMapper profile; this part only fixes the profile's name.
 */
using AutoMapper;
using WebApplication.Models;

namespace WebApplication.Configurations
{
    public partial class MappingProfile : Profile
    {
        /// <summary>
        /// Replaces AutoMapper's default name, the type's full name.
        /// </summary>
        public override string ProfileName => "MappingProfile";
    }
}
