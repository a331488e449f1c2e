/*
 * Holds the id/name permission entries sent for one workflow update.
 */
using System.Collections.Generic;
using Renvevio.Resources;

namespace WebApplication.ResourcesRequest
{
    public class WorkFlowPermissionUpdateRequest
    {
        public IList<IdNameUnitResource> Permission { get; set; }
    }
}
