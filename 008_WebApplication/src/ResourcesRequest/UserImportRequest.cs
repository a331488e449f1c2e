/*
 * Holds the list of user import resources sent in one import.
 */
using System.Collections.Generic;
using Renvevio.Resources;

namespace WebApplication.ResourcesRequest
{
    public class UserImportRequest
    {
        public IList<UserImportResource> Users { get; set; }
    }
}
