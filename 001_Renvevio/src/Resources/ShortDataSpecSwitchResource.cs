/*
 * Summary of a switch data spec with state, default flag, creator details and a spec id; it
 * declares its own Id, Type and Name instead of deriving from DataSpecSummaryResource.
 */
using System;

namespace Renvevio.Resources {
    public class ShortDataSpecSwitchResource {
        public int Id { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }

        public bool State { get; set; }
        public bool Default { get; set; }

        public int CreateUser { get; set; }
        public string Creator { get; set; }
        public DateTime? CreateDate { get; set; }

        public int SpecId { get; set; }
    }
}
