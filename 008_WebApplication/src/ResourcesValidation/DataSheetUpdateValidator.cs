/*
 * Validates a data sheet update request with FluentValidation: the name checks run only when Id is
 * zero or negative, while owner, a type range, a non-empty field list, per-field checks and unique
 * field names apply to every request.
 */
using FluentValidation;
using System.Collections.Generic;
using System.Linq;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 数据表的验证类
    /// </summary>
    public class DataSheetUpdateValidator : BaseValidator<DataSheetUpdateResource>
    {
        public DataSheetUpdateValidator()
        {
            When(o => o.Id <= 0, () =>
            {
                RuleFor(o => o.Name).NotEmpty().WithName("数据表名称").WithMessage("{PropertyName}不能为空");
                RuleFor(o => o.Name).MaximumLength(24).WithName("数据表名称").WithMessage("{PropertyName}最多{MaxLength}个字符");
                RuleFor(o => o.Name).Must(ValidationInternal.NoInvalidCharSymbol).WithName("数据表名称").When(o => !string.IsNullOrWhiteSpace(o.Name)).WithMessage("{PropertyName}不能含有()[]{}等字符");
            });

            RuleFor(o => o.Owner).NotEmpty().WithName("所属模板").WithMessage("{PropertyName}不能为空");
            // Bounds are inclusive, so types 0, 1 and 2 pass while -1 or 3 fail.
            RuleFor(o => o.Type).InclusiveBetween(0, 2).WithName("数据表类型").WithMessage("{PropertyName}非法");
            RuleFor(o => o.Children).NotEmpty().WithName("数据字段").WithMessage("{PropertyName}不能为空");
            RuleForEach(o => o.Children).SetValidator(new DataFieldAddValidator());
            RuleFor(o => o.Children).Must(NoDuplicates).When(o => o.Children != null).WithMessage("数据字段不能包含重复的定义名称");
        }

        private bool NoDuplicates(IList<DataFieldResource> fields)
        {
            var set = new HashSet<string>();
            // Add returns false for a name already in the set, so All stops at the first repeat;
            // matching is case-sensitive, so "A" and "a" both pass.
            return fields.All(item => set.Add(item.Name));
        }
    }
}
