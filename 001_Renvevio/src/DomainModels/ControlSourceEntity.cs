namespace Renvevio.DomainModels
{
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// 任务调度数据集
    /// </summary>
    public class ControlSourceEntity : TableSourceEntity
    {
    }
}
