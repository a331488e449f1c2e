using FluentValidation;
using System.Collections.Generic;
using System.Linq;
using Renvevio.Resources;
using WebApplication.ResourcesRequest;

namespace WebApplication.ResourcesValidation
{
    public class TemplateSheetUpdateValidator : BaseValidator<TemplateSheetUpdateRequest>
    {
        public TemplateSheetUpdateValidator()
        {
            RuleFor(o => o.Sheets).NotNull().NotEmpty().WithName("数据表集合").WithMessage("{PropertyName}内容不可为空");
            RuleForEach(o => o.Sheets).SetValidator(new DataSheetValidator());
            // Duplicate check is case-sensitive and counts two null names as duplicates; it still
            // is skipped when the list is null, so NoDuplicateName always gets a non-null list.
            RuleFor(o => o.Sheets).Must(NoDuplicateName).When(o => o.Sheets != null).WithMessage("数据集合中存在相同的表名称");
        }

        public bool NoDuplicateName(IList<DataSheetResource> list)
        {
            var idList = new HashSet<string>();
            // HashSet.Add returns false on a repeated name, and All stops at the first false.
            return list.All(resource => idList.Add(resource.Name));
        }
    }
}
