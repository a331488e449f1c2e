/*
 * Requires a source table's id, name and native name to be non-empty. NotEmpty rejects null, empty
 * or whitespace strings and, for value types, the default value.
 */
using System.Text.Json;
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class SourceTableValidator : BaseValidator<SourceTableResource>
    {
        public SourceTableValidator()
        {
            RuleFor(o => o.TableId).NotEmpty().WithName("数据表ID").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.TableName).NotEmpty().WithName("数据表名").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.NativeName).NotEmpty().WithName("数据表语言简称").WithMessage("{PropertyName}不能为空");
        }
    }
}
