/*
 * Validates a department import batch. The Departments list must be present and non-empty, and
 * each entry needs a name that differs from its ParentName. Names must also be unique across the
 * list. The per-entry rules run on each element, while the uniqueness rule runs on the whole list.
 */
using FluentValidation;
using System.Collections.Generic;
using System.Linq;
using Renvevio.Resources;
using WebApplication.ResourcesRequest;

namespace WebApplication.ResourcesValidation
{
    /// <summary>
    /// 验证DepartmentImportRequest数据
    /// </summary>
    public class DepartmentImportValidator : BaseValidator<DepartmentImportRequest>
    {
        /// <summary>
        /// 验证规则
        /// </summary>
        public DepartmentImportValidator()
        {
            //添加Department Import验证
            RuleFor(o => o.Departments).NotNull()
                .WithName("导入部门信息")
                .NotEmpty()
                .WithMessage("{PropertyName}不可为空");

            //添加Department验证
            RuleForEach(o => o.Departments).Must(d => !string.IsNullOrWhiteSpace(d.Name))
                .WithMessage("部门名称不可为空");

            // Plain string equality, which is case-sensitive, so "Sales" with parent "sales"
            // passes; two null values count as equal and fail.
            RuleForEach(o => o.Departments).Must(d => d.Name != d.ParentName)
                .WithMessage("部门的上级不可为自身");

            RuleFor(o => o.Departments).Must(NoDuplicateName)
                .WithMessage("部门名称不能重复");
        }

        /// <summary>
        /// HashSet.Add returns false for a name already seen, and All stops there: for names A, B,
        /// A the third Add fails and the result is false. A null list returns true, leaving that
        /// error to the NotNull rule.
        /// </summary>
        private bool NoDuplicateName(IList<DepartmentImportResource> department)
        {
            var treasure = new HashSet<string>();

            return department == null || department.All(resource => treasure.Add(resource.Name));
        }

    }

}
