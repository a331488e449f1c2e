/*
 * Validates a template field's data-spec settings: a spec must be chosen, SpecType must stay
 * between 0 and 10, and the text fields are capped in length. Type 3 then needs at least one
 * usable mapping. Type 6 without Single needs mappings whose field ids are all positive and
 * distinct. The private predicates each receive the Mapping list.
 */
using System.Linq;
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
	public class TemplateFieldSpecValidator : BaseValidator<TemplateFieldSpecResource>
	{
		public TemplateFieldSpecValidator()
		{
			RuleFor(o => o.SpecId)
				.GreaterThan(0)
				.WithName("数据规范")?.WithMessage("未选择{PropertyName}");

			// The two bounds are separate rules sharing one message, so SpecType 11 fails only the
			// upper rule and -1 only the lower one.
			RuleFor(o => o.SpecType)
				.GreaterThanOrEqualTo(0)?.WithMessage("设置了不受支持数据规范类型");
			RuleFor(o => o.SpecType)
				.LessThanOrEqualTo(10)?.WithMessage("设置了不受支持数据规范类型");

			RuleFor(o => o.SpecRawFilter)
				.MaximumLength(4000)
				.When(o => !string.IsNullOrWhiteSpace(o.SpecRawFilter))
				.WithName("筛选条件")?.WithMessage("{PropertyName}最多{MaxLength}个字符");
			RuleFor(o => o.ExeCondition)
				.MaximumLength(4000)
				.When(o => !string.IsNullOrWhiteSpace(o.ExeCondition))
				.WithName("执行条件")?.WithMessage("{PropertyName}最多{MaxLength}个字符");

			RuleFor(o => o.SpecDisplay)
				.MaximumLength(2000)
				.When(o => !string.IsNullOrWhiteSpace(o.SpecDisplay))
				.WithName("规范样式")?.WithMessage("{PropertyName}最多{MaxLength}个字符");

			When(o => o.SpecType == 3, () =>
			 {
				 RuleFor(o => o.Mapping)
					 .Must(NotEmptyForMapping)
					 .WithName("关联填充")?.WithMessage("{PropertyName}不能为空");
			 });

			When(o => o.SpecType == 6, () =>
			{
				When(o => !o.Single, () =>
				{
					RuleFor(o => o.Mapping)
						.Must(NotEmptyForDatetime)
						.WithName("日期填充")?.WithMessage("{PropertyName}不能为空");

					RuleFor(o => o.Mapping)
						.Must(NotSameForDatetime)
						.WithName("日期填充")?.WithMessage("{PropertyName}不能相同");
				});
			});
		}

		/// <summary>
		/// A null or empty list fails both here and in NotSameForDatetime, so both date messages
		/// appear together.
		/// </summary>
		private bool NotEmptyForDatetime(System.Collections.Generic.IList<DataFieldSpecResource> list)
		{
			if (list == null || !list.Any())
			{
				return false;
			}

			if (list.Any(e => e.FieldId == null
					|| e.FieldId <= 0))
			{
				return false;
			}

			return true;
		}

		private bool NotSameForDatetime(System.Collections.Generic.IList<DataFieldSpecResource> list)
		{
			if (list == null || !list.Any())
			{
				return false;
			}
			// Nullable ids go into the set as they are, so two null FieldIds count as the same
			// value. Ids [4, 4] fail at the second Add.
			var set = new System.Collections.Generic.HashSet<int?>();
			return list.All(e => set.Add(e.FieldId));
		}

		private bool NotEmptyForMapping(System.Collections.Generic.IList<DataFieldSpecResource> list)
		{
			if (list == null || !list.Any())
			{
				return false;
			}
			// One complete entry is enough. For example, entries (SpecId 0, FieldId 2) and (SpecId
			// 3, FieldId 5) pass because of the second one.
			return list.Any(e => e.SpecId > 0
				&& e.FieldId > 0);
		}

	}
}
