/*
 * Carries an owner id, a name and a list of department ids for a create request.
 */
using System.Collections.Generic;

namespace WebApplication.ResourcesRequest
{
    public class RoleDepartmentCreateRequest
    {
        public int Owner { get; set; }
        public string Name { get; set; }
        public List<int> Depts { get; set; }
    }
}
