/*
 * One workflow task within an instance, with creator, handler and dates, a lock flag, the form
 * template and record, and its prompt and urge state.
 */
using System;

namespace Renvevio.Resources
{
    public class WorkFlowTaskResource
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string InstanceId { get; set; }

        public int Type { get; set; }

        public int WorkFlowId { get; set; }

        public int ActivityId { get; set; }

        public string Creator { get; set; }

        public DateTime CreateDate { get; set; }

        public string Handler { get; set; }

        /// <summary>
        /// DealDate is not nullable here, so a task never handled holds the default DateTime unless
        /// it is set; the task log's DealDate, by contrast, is nullable.
        /// </summary>
        public DateTime DealDate { get; set; }

        public string Note { get; set; }

        public bool Lock { get; set; }

        public int TemplateId { get; set; }

        public int RecordId { get; set; }

        public DateTime? LastPrompt { get; set; }
        //发起催办时间
        public DateTime? LastUrge { get; set; }

        public bool IsExpired { get; set; }

        public bool IsUrge { get; set; }
    }
}
