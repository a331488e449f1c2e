/*
 * Marked obsolete; declares a DepartmentNode tree with lookup by id, add, update, remove and
 * refresh, plus collection of values projected from its nodes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    [Obsolete]
    public interface ICurrentOrganizationTree
    {
        Task<DepartmentNode> GetOrganizationUnitNode(int id);

        Task AddOrganizationTree(DepartmentNode node);

        Task UpdateOrganizationTree(DepartmentNode node);

        Task RemoveOrganizationTree(DepartmentNode node);

        Task Refresh();

        /// <summary>
        /// Both overloads take a caller's collection, a department id and a selector mapping
        /// DepartmentNode to T. They differ only in taking a rewind predicate with a recursive
        /// flag, or a single pivot predicate.
        /// </summary>
        Task CollectTreePropertyAsync<T>(ICollection<T> collection, int deptId, Func<DepartmentNode, T> selector, Func<DepartmentNode, bool> rewind, bool recursive);

        Task CollectTreePropertyAsync<T>(ICollection<T> collection, int deptId, Func<DepartmentNode, T> selector, Func<DepartmentNode, bool> pivot);
    }
}
