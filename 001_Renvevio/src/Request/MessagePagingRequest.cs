/*
 * Paging request for messages by sender, receiver, send time, template, record and state.
 */
using System;

namespace Renvevio.Request
{
    public class MessagePagingRequest : PagingRequestBase
    {
        public int Sender { get; set; }

        public int Receiver { get; set; }
        //消息状态 0：未读 1：已读 2：全部
        public int Type { get; set; } = -1;

        public DateTime SendTime { get; set; }

        public int TemplateId { get; set; }

        public int RecordId { get; set; }

        /// <summary>
        /// Status, like Type, starts at -1 instead of 0.
        /// </summary>
        public int Status { get; set; } = -1;
    }
}
