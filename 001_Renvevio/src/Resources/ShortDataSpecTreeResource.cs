/*
 * Summary of a tree data spec that adds distinct and state flags and creator details to
 * DataSpecSummaryResource.
 */
namespace Renvevio.Resources {
    public class ShortDataSpecTreeResource : DataSpecSummaryResource {
        public bool Distinct { get; set; }
        public bool State { get; set; }
        public string Creator { get; set; }

        public System.DateTime? CreateDate { get; set; }
    }
}
