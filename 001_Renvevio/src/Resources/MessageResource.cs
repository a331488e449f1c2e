using System;

namespace Renvevio.Resources
{
    /// <summary>
    /// A message sent to a user. Status is the part a client may change (read or unread).
    /// </summary>
    public class MessageResource
    {
        public string Id { get; set; }
        public int Sender { get; set; }
        public string SenderName { get; set; }
        public int Receiver { get; set; }
        public int Type { get; set; }
        public int Status { get; set; }
        public DateTime SendTime { get; set; }
        public int TemplateId { get; set; }
        public string TemplateName { get; set; }
        public int RecordId { get; set; }
        public string Content { get; set; }
        public int? InformationId { get; set; }
        public int? TargetMode { get; set; }
        public int TriggerTemplateId { get; set; }
        public string TriggerTemplateName { get; set; }
        public string TaskId { get; set; }
    }
}
