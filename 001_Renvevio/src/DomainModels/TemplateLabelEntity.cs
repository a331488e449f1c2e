namespace Renvevio.DomainModels
{
    //存储 WPS 标签 的 WpsExcelLabel 的 Json 
    public class TemplateLabelEntity : NotificationEntityBase
    {
        /// <summary>
        /// 自增长的主键
        /// 模型中OriginId对应这个主键
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Owner of the label row.
        /// </summary>
        public int Owner { get; set; }

        public int Seq { get; set; }

        public bool State { get; set; }

        //标签的旧 Id
        //对应模型中的 OriginId
        public string Name { get; set; }

        public string Origin { get; set; }

        public string Option { get; set; }
    }
}
