namespace Renvevio.DomainModels
{
    using System.ComponentModel.DataAnnotations.Schema;
    using Renvevio.DomainModels.Constants;

    /// <summary>
    /// 任务调度数据集
    /// </summary>
    public class ControlSourceEntity : TableSourceEntity
    {
    }
}
