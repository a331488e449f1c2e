namespace Renvevio.DomainModels
{
    /// <summary>
    /// 文件状态标识
    /// </summary>
    public enum FormState
    {
        /// <summary>
        /// 草稿
        /// </summary>
        AddNew,
        /// <summary>
        /// 保存
        /// </summary>
        DraftSaved,
        /// <summary>
        /// 审核
        /// </summary>
        Checked,
        /// <summary>
        /// 作废
        /// </summary>
        Voided
    }
}
