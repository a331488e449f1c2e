using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Bit flags, so one setting may list several timings; each new member needs its own unused
    /// bit.
    /// </summary>
    [Flags]//数据调用时机
    public enum ApplyTiming
    {
        None = 0x0,//无
        AfterCreated = 0x00001,//创建后
        BeforeModify = 0x00002,//修改前
        AfterSaving = 0x00004,//保存后
        BeforeDelete = 0x00008,//删除前
        AfterCheck = 0x00010,//审核后
        AfterUncheck = 0x00020,//取消审核后
        AfterVoided = 0x00040,//作废后
        AutoExecute = 0x00080,//自动执行
        ManualExecute = 0x00100,//手动执行
        DuringReview = 0x00200,//审核过程中
        AfterDelete = 0x00400,//删除后
        BeforeSaving = 0x00800,//保存前
        BeforeCancel = 0x01000,//草稿取消前
        AfterCancel = 0x02000,//草稿取消后
        BeforeSubmit = 0x04000,//提交前
        AfterSubmit = 0x08000,//提交后

        /// <summary>
        /// Bits continue past AfterSubmit (0x8000) without a gap, up to 0x800000.
        /// </summary>
        BeforeCreated = 0x010000,//创建前

        BeforeRollback = 0x020000,//退回前
        BeforeRedo = 0x40000,//撤回前
        BeforeCheck = 0x080000,//审核前
        BeforeUnCheck = 0x100000,//取消审核前
        BeforeVoided = 0x200000,//作废前

        ActionExecute = 0x400000,//自定义动作
        WorkFlowExecute = 0x800000,//工作流执行
    }
}
