/*
 * Names an activity with its list of candidate id-name entries and its execution right type.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class ShortWorkFlowActivityCandidateResource
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public IList<IdNameUnitResource> Candidate { get; set; }

        public int ExecRightType { get; set; }
    }
}
