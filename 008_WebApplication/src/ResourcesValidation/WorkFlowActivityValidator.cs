/*
 * Declares the validation rules for a workflow step resource. Area fields must be filled when
 * their type equals 24. Non-head steps need an executor and the matching role or field. Approval
 * steps need button names, and several text fields have length caps. All rules are registered once
 * in the constructor, and FluentValidation evaluates each one independently, so a single resource
 * can collect several error messages. The names and messages are Chinese display strings whose
 * {PropertyName} and {MaxLength} placeholders FluentValidation fills in.
 */
using System;
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    /// <summary>Work flow action resource validator.</summary>
    public class WorkFlowActivityValidator : BaseValidator<WorkFlowActivityResource>
    {
        /// <summary>
        /// Each When(...) block below gates only the rules created inside its lambda; rules outside
        /// any block apply to every step whatever its type.
        /// </summary>
        public WorkFlowActivityValidator()
        {
            //判断可操作区域
            RuleFor(o => o.OperArea)
                .NotEmpty()
                .WithName("可操作区域")
                .WithMessage("{PropertyName}没有指定字段")
                .When(o => o.OperAreaType == 24)
                ;
            //判断可见区域
            RuleFor(o => o.ViewArea)
                .NotEmpty()
                .WithName("不可见区域")
                .WithMessage("{PropertyName}没有指定字段")
                .When(o => o.ViewAreaType == 24)
                ;
            //判断工作流说明区域
            RuleFor(o => o.NoteArea)
                .NotEmpty()
                .WithName("工作流说明")
                .WithMessage("{PropertyName}没有指定字段")
                .When(o => o.NoteAreaType == 24)
                ;

            //流转失败提示语
            RuleFor(o => o.FailMessage)
                .MaximumLength(128)
                .WithName("流转提示语")
                .WithMessage("{PropertyName}最多{MaxLength}个字符")
                .When(o => !string.IsNullOrWhiteSpace(o.FailMessage));

            #region 不为开始节点的节点验证

            //不为开始节点的节点
            When(o => o.Type != (int)Renvevio.DomainModels.WorkflowActivityType.Head,() => {

                //执行人
                RuleFor(o => o.ExecRightType)
                    .NotNull()
                    .WithName("执行人")
                    .WithMessage("{PropertyName}不能为空");

                //执行人为角色 
                RuleFor(o => o.Role)
                    .NotEmpty()
                    .WithName("执行人")
                    .WithMessage("{PropertyName}没有指定角色")
                    .When(o => o.ExecRightType == (int)Renvevio.DomainModels.WorkFlowExecutorType.Role);

                //执行人为字段
                RuleFor(o => o.Role)
                    .NotEmpty()
                    .WithName("执行人")
                    .WithMessage("{PropertyName}没有指定字段")
                    .When(o => o.ExecRightType == (int)Renvevio.DomainModels.WorkFlowExecutorType.CurrentTemplate);

                //执行人为公式产生
                RuleFor(o => o.Role)
                    .NotEmpty()
                    .WithName("执行人")
                    .WithMessage("{PropertyName}没有指定字段")
                    .When(o => o.ExecRightType == (int)Renvevio.DomainModels.WorkFlowExecutorType.Function);
            });

            #endregion

            //节点名称
            RuleFor(o => o.Text)
                .NotEmpty()
                .WithName("步骤名称")
                .WithMessage("{PropertyName}不可为空");

            // This is kept separate from the NotEmpty rule so both checks run. MaximumLength
            // passes on null or empty text, so a missing name reports only the 不可为空 message, and a
            // 30-character name reports only the length message.
            RuleFor(o => o.Text)
                .MaximumLength(24)
                .WithName("步骤名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            #region 审批节点
            //审批节点
            When(o => o.IsMessage, () =>
            {
                // This fires only when the label is null or whitespace, so an IsMessage step with
                // a blank submit label gets a single error; the 24-character cap is checked
                // separately below.
                RuleFor(o => o.ForwardButton).NotEmpty()
                    .WithName("提交按钮名称")
                    .WithMessage("{PropertyName}不可为空")
                    .When(o => string.IsNullOrWhiteSpace(o.ForwardButton));

                RuleFor(o => o.BackButton).NotEmpty()
                    .WithName("回退按钮名称")
                    .WithMessage("{PropertyName}不可为空")
                    .When(o => string.IsNullOrWhiteSpace(o.BackButton));
            }); 
            #endregion

            // These length caps apply to every step, not only to approval steps, and null values
            // pass MaximumLength.
            RuleFor(o => o.OpinionTitle).MaximumLength(128)
                .WithName("默认意见")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");
            RuleFor(o => o.ForwardButton).MaximumLength(24)
                .WithName("提交按钮名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.BackButton).MaximumLength(24)
                .WithName("回退按钮名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");
        }
    }
}
