/*
 * One node of a department tree, linked to its parent by ParentId and to its children by a sorted
 * set of child ids.
 */
using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    public class DepartmentNode
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public bool? Unit { get; set; }

        public SortedSet<int> ChildSet { get; set; }
    }
}
