/*
 * Requests one template by id with hash, stamp, record and activity values.
 */
namespace Renvevio.Request
{
    public class TemplateRequest
    {
        public int Id { get; set; }

        public string Hash { get; set; }

        public int Stamp { get; set; }
        //表单数据编号
        public int RecordId { get; set; }
        //工作流程活动编号
        public int ActivityId { get; set; }
    }
}
