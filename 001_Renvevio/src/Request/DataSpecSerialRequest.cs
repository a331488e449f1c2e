namespace Renvevio.Request
{
    /// <summary>
    /// Asks for auto-number serials; Num defaults to 1 so one number is issued when the field is
    /// not sent.
    /// </summary>
    public class DataSpecSerialRequest
    {
        /// <summary>
        /// Id 自动编号源定义ID
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 序列申请用户ID
        /// </summary>
        public int Uid { get; set; }

        public int Num { get; set; } = 1;

        public int State { get; set; } = 0;

        public int? RecordId { get; set; }

        public int RecordNum { get; set; }
        /// <summary>
        /// TemplateId 模板编号
        /// </summary>
        public int? TemplateId { get; set; }
        /// <summary>
        /// FId 字段Id
        /// </summary>
        public int? FieldId { get; set; }

        /// <summary>
        /// Flags kept on the request while numbers are issued; ComplateOther is set when released
        /// numbers covered the whole request.
        /// </summary>
        public bool ComplateOther { get; set; }

        public bool ComplateLog { get; set; }
    }
}
