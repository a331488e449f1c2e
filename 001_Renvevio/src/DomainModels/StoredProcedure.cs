/*
 * Holds twelve string constants whose values are Chinese labels for the moments a stored procedure
 * may run: before or after saving, deleting, submitting or cancelling, before formulas, and on
 * review, reverse review or voiding. The values are the labels themselves, not the numeric codes
 * in the comments, so matching against them must use the exact text.
 */
namespace Renvevio.DomainModels
{
    public class StoredProcedure
    {
        //01	删除报表后执行
        public const string AfterDelete = "删除报表后执行";
        //02	保存报表后执行
        public const string AfterSaving = "保存报表后执行";
        //03	任务撤销后执行
        public const string AfterCancel = "任务撤销后执行";
        //04	任务提交后执行
        public const string AfterSubmit = "任务提交后执行";

        //11	删除报表前执行
        public const string BeforeDelete = "删除报表前执行";
        //12	保存报表前执行
        public const string BeforeSaving = "保存报表前执行";
        //13	任务撤销前执行
        public const string BeforeCancel = "任务撤销前执行";
        //14	任务提交前执行
        public const string BeforeSubmit = "任务提交前执行";
        //15	表间公式前执行
        public const string BeforeFormula = "表间公式前执行";
        //16	审核时执行
        public const string AfterCheck = "审核时执行";
        //17	反审时执行
        public const string AfterUnCheck = "反审时执行";
        //18	作废时执行
        public const string AfterVoided = "作废时执行";
    }
}
