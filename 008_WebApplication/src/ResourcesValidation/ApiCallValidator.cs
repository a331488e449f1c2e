/*
 * Validates an ApiCallResource with FluentValidation, applying no rules at all when Type equals 1.
 * For any other type it requires a name of at most 64 characters, a request URI and a non-empty
 * mapping list whose entry names are distinct. Each mapping is also checked by
 * ApiCallMappingValidator.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using Renvevio.Resources;
using WebApplication.Services;

namespace WebApplication.ResourcesValidation
{
    public class ApiCallValidator : BaseValidator<ApiCallResource>
    {
        public ApiCallValidator() : base()
        {

            When(o => o.Type != 1, () =>
            {
                RuleFor(o => o.Name).NotEmpty()
                    .WithName("API接口名称").WithMessage("{PropertyName}不可为空");

                RuleFor(o => o.Name).MaximumLength(64).When(o => !string.IsNullOrWhiteSpace(o.Name))
                    .WithName("API接口名称").WithMessage("{PropertyName}最多{MaxLength}个字符");

                RuleFor(o => o.RequestUri).NotEmpty()
                    .WithName("请求地址").WithMessage("{PropertyName}不可为空");

                RuleFor(o => o.Mappings)
                    .NotEmpty()
                    .WithMessage("字段映射不能为空");

                // The duplicate check only runs when Mappings is present, so a null collection
                // never reaches NoDuplicates.
                RuleFor(o => o.Mappings)
                    .Must(NoDuplicates).WithMessage("字段映射中存在同名列").When(o => o.Mappings != null);

                RuleForEach(o => o.Mappings).SetValidator(new ApiCallMappingValidator());
            });
        }

        public bool NoDuplicates(ICollection<ApiCallMappingResource> columns)
        {
            var names = new HashSet<string>(columns.Count);
            // HashSet.Add returns false for a name already seen, so All stops at the first repeat;
            // names a, b, a fail on the third entry. The default string comparer makes the check
            // case-sensitive.
            return columns.All(field => names.Add(field.Name));
        }
    }
}
