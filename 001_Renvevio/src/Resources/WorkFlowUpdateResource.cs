/*
 * Fields for updating a workflow, including its chart as one string, its parent id and state, and
 * who last changed it and when.
 */
using System;

namespace Renvevio.Resources
{
    public class WorkFlowUpdateResource
    {
        public int Id { get; set; }

        public int Type { get; set; }

        public string Name { get; set; }

        public int Seq { get; set; }

        public string Note { get; set; }

        public string WorkFlowChart { get; set; }

        public int Version { get; set; }

        public int ParentId { get; set; }

        public bool State { get; set; }

        public int LastModUser { get; set; }

        public DateTime LastModDate { get; set; }

        //编辑时加锁 仅允许被加锁用户操作后方可解锁
        public int? EditLockUser { get; set; }
    }
}
