/*
 * Holds the list of strategy permission groups sent for one update.
 */
using System.Collections.Generic;
using Renvevio.Resources;

namespace WebApplication.ResourcesRequest
{
    public class StrategyPermissionUpdateRequest
    {
        public IList<StrategyPermissionGroupResource> Permission { get; set; }
    }
}
