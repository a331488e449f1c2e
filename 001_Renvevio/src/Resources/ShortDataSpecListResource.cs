/*
 * Summary of a list data spec that adds nullable distinct, result-edit and state flags and creator
 * details to DataSpecSummaryResource.
 */
namespace Renvevio.Resources {
    public class ShortDataSpecListResource : DataSpecSummaryResource {
        public bool? Distinct { get; set; }
        public bool? ResultEdit { get; set; }

        public bool? State { get; set; }

        public string Creator { get; set; }

        public System.DateTime? CreateDate { get; set; }
    }
}
