/*
 * Summary of a combo data spec that adds source type, distinct and sort flags and creator details
 * to DataSpecSummaryResource.
 */
namespace Renvevio.Resources {
    public class ShortDataSpecComboResource : DataSpecSummaryResource {
        public bool SourceType { get; set; }
        public bool Distinct { get; set; }
        public bool Sort { get; set; }
        public string Creator { get; set; }

        public System.DateTime? CreateDate { get; set; }
    }
}
