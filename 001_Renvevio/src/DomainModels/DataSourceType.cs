namespace Renvevio.DomainModels
{
    //数据列表规范中的数据来源类型
    public enum DataSourceType
    {
        /// <summary>
        /// 数据表或视图
        /// </summary>
        Fixed,
        /// <summary>
        /// 数据集
        /// </summary>
        DataTable
    }
}
