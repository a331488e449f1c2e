namespace Renvevio.DomainModels
{
    /// <summary>
    /// 数据表单类型，工作流的单据中只包含主表和明细表
    /// </summary>
    public enum DataSheetType
    {
        /// <summary>
        /// 主表
        /// </summary>
        Master,

        /// <summary>
        /// 明细表
        /// </summary>
        Detail,

        /// <summary>
        /// 交叉表
        /// </summary>
        Cross,

        /// <summary>
        /// 数据集
        /// </summary>
        DataView,

        /// <summary>
        /// 数据表
        /// </summary>
        DataTable,
        // Appended from the callers: storage kinds (object names) and further sheet kinds
        System,
        Memory,
        Compute,
        Api,
        Context,
        Field,
        Information,
        Formula,
        Registerchecker,
        RemoteMaster,
        Selection,
        Lookup,
        Core,
        Sql,
        Datagram,
        Statistics,
        Strategy

    }
}
