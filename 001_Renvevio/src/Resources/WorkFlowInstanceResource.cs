/*
 * One workflow instance: string id, name, creator, start date, status, owner, version and note,
 * plus template, record and activity ids.
 */
using System;

namespace Renvevio.Resources
{
    public class WorkFlowInstanceResource
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Creator { get; set; }

        public DateTime StartDate { get; set; }

        public int Status { get; set; }

        public int Owner { get; set; }

        public int Version { get; set; }

        public string Note { get; set; }

        public int TemplateId { get; set; }

        public int RecordId { get; set; }

        public int ActivityId { get; set; }
    }
}
