/*
 * One sent message: sender, receiver, type, status, content, and the template and record it came
 * from.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Unlike the other entities here, it does not derive from NotificationEntityBase, and its Id
    /// is a string rather than an int.
    /// </summary>
    public class MessageEntity
    {
        public string Id { get; set; }

        public Int32 Sender { get; set; }
        /// <summary>
        /// Display-only values such as SenderName and TemplateName are marked NotMapped, so Entity
        /// Framework keeps them out of the table mapping.
        /// </summary>
        [NotMapped]
        public String SenderName { get; set; }
        public Int32 Receiver { get; set; }
        public Int32 Type { get; set; }
        public Int32 Status { get; set; }
        public DateTime SendTime { get; set; }
        /// <summary>
        /// 数据来源模板
        /// </summary>
        public Int32 TemplateId { get; set; }
        [NotMapped]
        public String TemplateName { get; set; }
        /// <summary>
        /// 数据来源Id（任务调度、消息模板）
        /// </summary>
        public Int32 RecordId { get; set; }
        public String Content { get; set; }
        public String Expression { get; set; }
        public Int32 SendFlag { get; set; }
        public Int32? InformationId { get; set; }
        public Int32? TargetMode { get; set; }

        /// <summary>
        /// 报送附件模板
        /// </summary>
        [NotMapped]
        public int TriggerTemplateId { get; set; }
        [NotMapped]
        public string TriggerTemplateName { get; set; }

        public String TaskId { get; set; }
    }
}
