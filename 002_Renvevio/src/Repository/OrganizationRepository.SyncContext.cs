/*
 * Holds the working state for syncing a tree of organization units (departments and users) into
 * the repository's entities, and the per-unit steps that act on it. Classify sorts each unit into
 * add or update lists and sets its State; Prepare reads that State to fill in ids, codes, audit
 * fields and queued open-id claims; Attach then links each unit to its parent department. The
 * remaining members are filters over existing rows, judged against the removal and limit sets,
 * plus a collector gated by the request's sync flags. Because Prepare and Attach read values
 * written by the earlier steps, the steps must run in that order for each unit.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository
    {
        /// <summary>
        /// Builds an initializer that stamps each new membership row with the next value from the
        /// given generator.
        /// </summary>
        private static Action<UserOrgEntity> AssignUserOrgId(IValueGenerator<int> generator) =>
            e => e.Id = generator.Next();

        private static Action<IdentityUserClaimEntity> AssignUserClaimId(IValueGenerator<int> generator) =>
            e => e.Id = generator.Next();

        /// <summary>
        /// All fields are set by the owning repository and shared across every unit, so the lists
        /// and sets fill up as the tree is walked.
        /// </summary>
        private sealed class DepartmentSyncContext
        {
            /// <summary>
            /// Existing departments keyed by the unit's external id string, as used by Classify and
            /// Prepare.
            /// </summary>
            public IReadOnlyDictionary<string, DepartmentEntity> deptOpenMapping;
            public List<OrgUnit> updateDeptList;
            public List<OrgUnit> addDeptList;
            public OrganizationRepository repository;
            public IDictionary<string, UserEntity> userOpenMapping;
            public IDictionary<string, UserEntity> userLoginMapping;
            public List<OrgUnit> updateUserList;
            public List<OrgUnit> addUserList;
            public IValueGenerator<int> deptSeq;
            public int creator;
            public DateTime createTime;
            public IValueGenerator<int> userSeq;
            public List<IdentityUserClaimEntity> addUserClaims;
            /// <summary>
            /// Existing memberships keyed by user id, so each user resolves to one membership row.
            /// </summary>
            public IReadOnlyDictionary<int, UserOrgEntity> userDeptMapping;
            public DbContext dbcontext;
            public List<UserOrgEntity> addUserOrgs;
            public HashSet<int> limitset;
            public HashSet<int> removeDeptSet;
            public IReadOnlyDictionary<int, UserEntity> userDictionary;
            public HashSet<int> removeUserSet;
            public DepartmentSyncRequest request;
            public List<OrgUnit> collection;

            internal void Classify(OrgUnit u)
            {
                switch (u.Type)
                {
                    case OrgUnitType.Dept:
                        // A missing key leaves existing null, which selects the first branch.
                        deptOpenMapping.TryGetValue(u.Id as string, out var existing);
                        if (existing == null)
                        {
                            // With no stored match, a negative incoming Id still counts as an
                            // update rather than an insert.
                            if (u.Department.Id < 0)
                            {
                                updateDeptList.Add(u);
                                u.State = DataRowState.Modified;
                                return;
                            }
                            addDeptList.Add(u);
                            u.State = DataRowState.Added;
                            return;
                        }
                        if (existing.Id < 0 && u.Department.Id < 0)
                        {
                            updateDeptList.Add(u);
                            u.State = DataRowState.Modified;
                            return;
                        }
                        if (existing.Id >= 0 && u.Department.Id >= 0)
                        {
                            updateDeptList.Add(u);
                            u.State = DataRowState.Modified;
                            return;
                        }
                        if (existing.Id < 0 && u.Department.Id >= 0)
                        {
                            addDeptList.Add(u);
                            u.State = DataRowState.Added;
                            return;
                        }
                        // An existing Id of exactly 0 paired with a negative incoming Id matches
                        // none of these branches, so the unit goes into neither list and its State
                        // is left unchanged.
                        if (existing.Id > 0 && u.Department.Id < 0)
                        {
                            updateDeptList.Add(u);
                            u.State = DataRowState.Modified;
                            // The stored row is dropped here because the incoming unit with the
                            // negative Id takes its place.
                            repository.Remove<DepartmentEntity>(existing);
                        }
                        return;
                    case OrgUnitType.User:
                        // A user counts as existing when either the open id or the login name
                        // matches, so a login match alone is enough to update rather than insert.
                        if (userOpenMapping.TryGetValue(u.Id as string, out _) || userLoginMapping.ContainsKey(u.User.LoginName))
                        {
                            updateUserList.Add(u);
                            u.State = DataRowState.Modified;
                            return;
                        }
                        addUserList.Add(u);
                        u.State = DataRowState.Added;
                        return;
                }
            }

            internal void Prepare(OrgUnit u)
            {
                switch (u.Type)
                {
                    case OrgUnitType.Dept:
                        var dept = u.Department;
                        // New departments get a fresh sequence id and a random code, and store the
                        // unit's id string as their external id.
                        if (u.State == DataRowState.Added)
                        {
                            dept.Id = deptSeq.Next();
                            dept.Code = Guid.NewGuid().ToString();
                            dept.CreateUser = creator;
                            dept.CreateDate = createTime;
                            dept.DingTalkId = u.Id.ToString();
                            return;
                        }
                        if (u.State != DataRowState.Modified)
                            return;
                        if (deptOpenMapping.TryGetValue(u.Id as string, out var existing))
                        {
                            // The stored id is copied only for non-negative incoming ids; a
                            // negative id is kept as it is.
                            if (u.Department.Id >= 0)
                                dept.Id = existing.Id;
                            dept.Code = existing.Code ?? Guid.NewGuid().ToString();
                        }
                        // Covers a Modified unit with no stored match, so every prepared
                        // department ends up with a code.
                        if (dept.Code == null)
                            dept.Code = Guid.NewGuid().ToString();
                        dept.DingTalkId = u.Id.ToString();
                        return;
                    case OrgUnitType.User:
                        var user = u.User;
                        user.Source = 2;
                        var addClaim = false;
                        if (u.State == DataRowState.Added)
                        {
                            user.Id = userSeq.Next();
                            user.CreateUser = creator;
                            user.CreateDate = createTime;
                            addClaim = true;
                        }
                        else if (u.State == DataRowState.Modified)
                        {
                            // The open-id lookup runs first; the login lookup runs only if it
                            // fails, so found keeps the open-id result when both would match.
                            var foundByOpenId = userOpenMapping.TryGetValue(u.Id as string, out var found);
                            if (foundByOpenId || userLoginMapping.TryGetValue(user.LoginName, out found))
                            {
                                user.Id = found.Id;
                                user.Avatar = found.Avatar;
                                user.Signature = found.Signature;
                                user.Password = found.Password;
                                user.IsDeleted = false;
                                found.Source = 2;
                            }
                            // A user matched only by login name gets a claim, which links the open
                            // id to the stored user id taken from found.
                            addClaim = !foundByOpenId;
                        }
                        if (addClaim)
                        {
                            addUserClaims.Add(new IdentityUserClaimEntity()
                            {
                                UserId = user.Id,
                                ClaimType = "ding_talk_open_id",
                                ClaimValue = u.Id.ToString()
                            });
                        }
                        return;
                }
            }

            internal void Attach(OrgUnit parent, OrgUnit current, int index)
            {
                // Units under a user parent are left unlinked.
                if (parent.Type != OrgUnitType.Dept)
                    return;
                if (current.Type == OrgUnitType.Dept)
                {
                    var parentDept = parent.Department;
                    var dept = current.Department;
                    dept.ParentId = parent.Department.Id;
                    dept.FullName = string.Concat(parentDept.FullName, '/', dept.Name);
                    // Builds on the parent's path, so the parent must be attached before its
                    // children. Example: parent DeptPath "1/5/" and child Id 9 give "1/5/9/";
                    // parent FullName "Root" and Name "East" give "Root/East".
                    dept.DeptPath = string.Concat(parentDept.DeptPath, dept.Id, '/');
                    dept.Seq = index;
                    return;
                }
                if (current.Type == OrgUnitType.User)
                {
                    // Only a Modified user with a stored membership reuses the row. When that user
                    // sits under several departments, each call overwrites the same DeptId, so the
                    // last parent wins.
                    if (current.State == DataRowState.Modified && userDeptMapping.TryGetValue(current.User.Id, out var userOrg))
                    {
                        userOrg.DeptId = parent.Department.Id;
                        // Marks just DeptId as changed, so the update touches only that column.
                        dbcontext.Entry(userOrg).Property(e => e.DeptId).IsModified = true;
                        return;
                    }
                    // Added users, and Modified users with no stored membership, get a new row for
                    // each parent department they are attached under.
                    if (current.State == DataRowState.Modified || current.State == DataRowState.Added)
                    {
                        addUserOrgs.Add(new UserOrgEntity()
                        {
                            UserId = current.User.Id,
                            DeptId = parent.Department.Id,
                            CreateUser = creator,
                            CreateDate = createTime
                        });
                    }
                }
            }

            internal bool IsOutsideLimit(int id) => !limitset.Contains(id);

            internal bool IsRemovedUserOrg(KeyValuePair<int, UserOrgEntity> e) => removeDeptSet.Contains(e.Value.DeptId);

            internal bool IsRemovedDept(KeyValuePair<int, DepartmentEntity> e) => removeDeptSet.Contains(e.Key);

            /// <summary>
            /// Returns true for unknown users and for users whose Source is not 2. A user with
            /// Source 2 loses the claim only when a replacement claim for that id is queued in
            /// addUserClaims. Example: for user 7 with Source 2, the result is true only if Prepare
            /// queued a claim with UserId 7.
            /// </summary>
            internal bool ShouldRemoveClaim(int userId)
            {
                if (userDictionary.TryGetValue(userId, out var user) && user.Source != 2)
                    return true;
                if (userDictionary.TryGetValue(userId, out user))
                    return addUserClaims.Any(e => e.UserId == userId);
                return true;
            }

            internal bool IsRemovedClaim(KeyValuePair<int, IdentityUserClaimEntity> e) => ShouldRemoveClaim(e.Value.UserId);

            internal bool IsRemovedUser(KeyValuePair<int, UserEntity> e) => removeUserSet.Contains(e.Key);

            /// <summary>
            /// Units of a type whose sync flag is off on the request are skipped.
            /// </summary>
            internal void Collect(OrgUnit u)
            {
                switch (u.Type)
                {
                    case OrgUnitType.Dept:
                        if (request.SyncDept)
                            collection.Add(u);
                        return;
                    case OrgUnitType.User:
                        if (request.SyncUser)
                            collection.Add(u);
                        return;
                }
            }
        }
    }
}
