/*
 * Holds the list of department import resources sent in one import request.
 */
using System.Collections.Generic;
using Renvevio.Resources;

namespace WebApplication.ResourcesRequest
{
    public class DepartmentImportRequest
    {
        public IList<DepartmentImportResource> Departments { get; set; }
    }
}
