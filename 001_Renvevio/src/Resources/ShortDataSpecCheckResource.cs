/*
 * Summary of a check data spec that adds a source type flag and creator details to
 * DataSpecSummaryResource.
 */
namespace Renvevio.Resources {
    public class ShortDataSpecCheckResource : DataSpecSummaryResource {
        public bool SourceType { get; set; }

        public string Creator { get; set; }

        public System.DateTime? CreateDate { get; set; }
    }
}
