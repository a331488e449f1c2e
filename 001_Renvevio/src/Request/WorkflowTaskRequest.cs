/*
 * Carries one action on a workflow task: its string id, record, next step, opinion text, candidate
 * users, handling user and options.
 */
namespace Renvevio.Request
{
    public class WorkflowTaskRequest
    {
        public int WorkflowId { get; set; }

        public string Id { get; set; }

        public int RecordId { get; set; }

        public int NextId { get; set; }

        public string Opinion { get; set; }

        public string OpinionNote { get; set; }

        public int[] Candidate { get; set; }

        public int DealUser { get; set; }

        public string Option { get; set; }

        public int TaskOption { get; set; }
    }
}
