using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;

namespace Renvevio.Repository
{
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository
    {
        #region Private

        /// <summary>
        /// Breadth-first walk that runs the action on every unit, the root included, before
        /// visiting its children.
        /// </summary>
        static void VisitUnitTree(OrgUnit root, Action<OrgUnit> action)
        {
            var queue = new Queue<OrgUnit>(256);
            queue.Enqueue(root);

            while (queue.Any())
            {
                var unit = queue.Dequeue();
                action(unit);

                if (unit.SubUnits.Any())
                {
                    unit.SubUnits.All(e => { queue.Enqueue(e); return true; });
                }
            }
        }

        /// <summary>
        /// Breadth-first walk that passes each parent, child and the child's position among its
        /// siblings. The root never appears as a child, so the action never sees it as one.
        /// </summary>
        static void VisitUnitTree(OrgUnit root, Action<OrgUnit, OrgUnit, int> action)
        {
            var queue = new Queue<OrgUnit>(256);
            queue.Enqueue(root);

            while (queue.Any())
            {
                var unit = queue.Dequeue();

                if (unit.SubUnits.Any())
                {
                    for (int i = 0; i < unit.SubUnits.Count; i++)
                    {
                        var subUnit = unit.SubUnits[i];
                        action(unit, subUnit, i);
                        queue.Enqueue(subUnit);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the tree breadth first from a directory entry. Only organizationalUnit and user
        /// children are followed; other schema classes and their subtrees are dropped. Returns null
        /// when the entry converts to nothing.
        /// </summary>
        static OrgUnit CreateUnitTree(DirectoryEntry entry)
        {
            OrgUnit root = null;
            Queue<Tuple<DirectoryEntry, OrgUnit>> childQueue = new Queue<Tuple<DirectoryEntry, OrgUnit>>(256);
            childQueue.Enqueue(Tuple.Create(entry, (OrgUnit)null));

            while (childQueue.Any())
            {
                Tuple<DirectoryEntry, OrgUnit> current = childQueue.Dequeue();
                OrgUnit org = ConvertToOrgUnit(current.Item1);

                if (org != null)
                {
                    current.Item2?.SubUnits.Add(org);

                    // Search result does not contain "Children" for user node
                    if (current.Item1.SchemaClassName != "user")
                    {
                        foreach (DirectoryEntry child in current.Item1.Children)
                        {
                            switch (child.SchemaClassName)
                            {
                                case "organizationalUnit":
                                case "user":
                                    childQueue.Enqueue(Tuple.Create(child, org));
                                    break;
                            }
                        }

                        // The root is the first non-user entry converted. If the starting entry is
                        // a user, a later unit becomes the root, and the user itself is left with
                        // no parent.
                        if (root == null)
                        {
                            root = org;
                        }
                    }
                }
            }

            // The root department is pinned to Id -1 with ParentId -2, so it never collides with a
            // stored department, and its path starts as "-1/". The directory entry's Guid is kept
            // in LdapId so the root can be matched back to the directory.
            if (root?.Type == OrgUnitType.Dept)
            {
                DepartmentEntity dept = root.Department;
                dept.Id = -1;
                dept.ParentId = -2;
                dept.FullName = dept.Name;
                dept.DeptPath = dept.Id + "/";
                dept.Unit = true;
                dept.Seq = 0;
                dept.LdapId = root.Id.ToString();
            }

            return root;
        }

        /// <summary>
        /// Builds the tree from flat lists, joined by WorkWeChatId. First throws when no department
        /// has the id root. A department or user whose parent id matches nothing stays out of the
        /// tree.
        /// </summary>
        static OrgUnit CreateUnitTree(string root, List<DepartmentEntity> depts, List<UserEntity> users)
        {
            OrgUnit rootUnit = null;
            Queue<Tuple<DepartmentEntity, OrgUnit>> childQueue = new Queue<Tuple<DepartmentEntity, OrgUnit>>(256);
            // The fetchers give each row the outside id of its parent as "open.parent.id"; the rows
            // are linked by it here, and the tree starts at the department whose own id is root.
            foreach (var d in depts)
            {
                d.ParentApi = d["open.parent.id"];
                d.Parent = depts.FirstOrDefault(p => p.WorkWeChatId == d.ParentApi);
            }
            users.ForEach(u => u.Department = depts.FirstOrDefault(p => p.WorkWeChatId == u["open.parent.id"]));
            DepartmentEntity rootDept = depts.First(e => e.WorkWeChatId == root);
            childQueue.Enqueue(Tuple.Create(rootDept, new OrgUnit(rootDept.WorkWeChatId, rootDept, null)));

            while (childQueue.Any())
            {
                var current = childQueue.Dequeue();
                OrgUnit orgUnit = current.Item2;

                // Each pass rescans the whole list, so the build costs departments times
                // departments. ToList takes a snapshot, so the enqueue inside the loop never
                // alters the sequence being read.
                foreach (var subDept in depts.Where(e => e.Parent?.WorkWeChatId == current.Item1.WorkWeChatId).ToList())
                {
                    var subUnit = new OrgUnit(subDept.WorkWeChatId, subDept, null);
                    orgUnit?.SubUnits.Add(subUnit);
                    childQueue.Enqueue(Tuple.Create(subDept, subUnit));
                }

                foreach (var user in users.Where(e => e.Department?.WorkWeChatId == current.Item1.WorkWeChatId).ToList())
                {
                    // A user unit's Id comes from the "open.id" value. The OrgUnit constructor
                    // throws if that value is null.
                    var subUnit = new OrgUnit(user["open.id"], null, user);
                    orgUnit?.SubUnits.Add(subUnit);
                }

                if (rootUnit == null)
                {
                    rootUnit = orgUnit;
                }
            }

            // The WorkWeChatId is written back from the unit Id, which was itself taken from
            // WorkWeChatId. This keeps the id field in step with the unit after the root is reset
            // to -1.
            if (rootUnit?.Type == OrgUnitType.Dept)
            {
                DepartmentEntity dept = rootUnit.Department;
                dept.Id = -1;
                dept.ParentId = -2;
                dept.FullName = dept.Name;
                dept.DeptPath = dept.Id + "/";
                dept.Unit = true;
                dept.Seq = 0;
                dept.WorkWeChatId = rootUnit.Id.ToString();
            }

            return rootUnit;
        }

        /// <summary>
        /// Same as the WorkWeChatId overload, but every match uses DingTalkId.
        /// </summary>
        static OrgUnit CreateDingTalkUnitTree(string root, List<DepartmentEntity> depts, List<UserEntity> users)
        {
            OrgUnit rootUnit = null;
            Queue<Tuple<DepartmentEntity, OrgUnit>> childQueue = new Queue<Tuple<DepartmentEntity, OrgUnit>>(256);
            foreach (var d in depts)
            {
                d.ParentApi = d["open.parent.id"];
                d.Parent = depts.FirstOrDefault(p => p.DingTalkId == d.ParentApi);
            }
            users.ForEach(u => u.Department = depts.FirstOrDefault(p => p.DingTalkId == u["open.parent.id"]));
            DepartmentEntity rootDept = depts.First(e => e.DingTalkId == root);
            childQueue.Enqueue(Tuple.Create(rootDept, new OrgUnit(rootDept.DingTalkId, rootDept, null)));

            while (childQueue.Any())
            {
                var current = childQueue.Dequeue();
                OrgUnit orgUnit = current.Item2;

                foreach (var subDept in depts.Where(e => e.Parent?.DingTalkId == current.Item1.DingTalkId).ToList())
                {
                    var subUnit = new OrgUnit(subDept.DingTalkId, subDept, null);
                    orgUnit?.SubUnits.Add(subUnit);
                    childQueue.Enqueue(Tuple.Create(subDept, subUnit));
                }

                foreach (var user in users.Where(e => e.Department?.DingTalkId == current.Item1.DingTalkId).ToList())
                {
                    var subUnit = new OrgUnit(user["open.id"], null, user);
                    orgUnit?.SubUnits.Add(subUnit);
                }

                if (rootUnit == null)
                {
                    rootUnit = orgUnit;
                }
            }

            if (rootUnit?.Type == OrgUnitType.Dept)
            {
                DepartmentEntity dept = rootUnit.Department;
                dept.Id = -1;
                dept.ParentId = -2;
                dept.FullName = dept.Name;
                dept.DeptPath = dept.Id + "/";
                dept.Unit = true;
                dept.Seq = 0;
                dept.DingTalkId = rootUnit.Id.ToString();
            }

            return rootUnit;
        }

        static OrgUnit ConvertToOrgUnit(DirectoryEntry entry)
        {
            UserEntity user = null;
            DepartmentEntity dept = null;
            System.DirectoryServices.PropertyCollection properties = entry.Properties;

            switch (entry.SchemaClassName)
            {
                case "organizationalUnit":
                    // The entry name has the form "OU=Sales", so the text after the first '=' is
                    // used. With no '=', IndexOf returns -1 and the whole name is kept.
                    int index = entry.Name.IndexOf('=');

                    dept = new DepartmentEntity
                    {
                        Name = entry.Name.Substring(index + 1),
                        State = true,
                        Unit = false,
                    };
                    break;
                case "user":
                    // A missing or unparsable flag value leaves the flags at 0, which makes the
                    // account count as enabled. A user with no useraccountcontrol property at all
                    // throws here.
                    int.TryParse(properties["useraccountcontrol"].Value.ToString(), out int userAccountControl);

                    user = new UserEntity
                    {
                        Name = properties.Contains("displayname") ? properties["displayname"].Value.ToString() : properties["samaccountName"].Value.ToString(),
                        LoginName = properties["samaccountName"].Value.ToString(),
                        Password = string.Empty,
                        Mobile = properties.Contains("mobile") ? properties["mobile"].Value.ToString() : string.Empty,
                        Email = properties.Contains("mail") ? properties["mail"].Value.ToString() : string.Empty,
                        State = ((userAccountControl & (int)UserFlags.ACCOUNTDISABLE) != (int)UserFlags.ACCOUNTDISABLE),
                        IsDeleted = false,
                    };
                    break;
            }

            if (dept != null || user != null)
            {
                // The directory Guid string becomes the unit Id. Entries of any other class give
                // null, and the caller skips them.
                var unit = new OrgUnit(entry.Guid.ToString(), dept, user);
                foreach (string name in properties.PropertyNames)
                {
                    if (properties[name].Count > 0)
                        unit.Properties[name] = properties[name][0]?.ToString();
                }
                return unit;
            }
            else
            {
                return null;
            }
        }

#pragma warning  restore IDE0060

        async Task<string> ExportToCsvAsync(IReadOnlyCollection<OrgUnit> collections)
        {
            string filename = string.Format("org_import_{0:yyyyMMddHHmmss}.csv", DateTime.Now);
            // The "log" folder must already exist under the working directory, or the StreamWriter
            // throws. Names use second precision, so two imports within the same second overwrite
            // one file.
            string filepath = Path.Combine(Directory.GetCurrentDirectory(), "log", filename);
            bool deptsHeader = true;
            bool usersHeader = true;
            char seperator = ',';

            using (var writer = new StreamWriter(filepath, false, Encoding.UTF8))
            {
                StringBuilder sb = new StringBuilder(1024);
                // A UTF-8 byte order mark is written at the start of the file, which helps
                // spreadsheet tools read the Chinese headers. Fields are not quoted, so a comma
                // inside a name shifts the columns after it.
                writer.Write("\uFEFF");

                // Departments are written before users, assuming Dept sorts first in the enum, and
                // rows are grouped by State. Each header is written once, just before the first
                // row of its kind.
                foreach (var item in collections.OrderBy(e => e.Type).ThenBy(e => e.State))
                {
                    switch (item.Type)
                    {
                        case OrgUnitType.Dept:
                            if (deptsHeader)
                            {
                                writer.WriteLine("部门ID,部门父级ID,部门名称,部门全称,部门ID全称,是否单位,操作");
                                deptsHeader = false;
                            }

                            DepartmentEntity dept = item.Department;
                            sb.Append(dept.Id).Append(seperator).Append(dept.ParentId).Append(seperator).Append(dept.Name).Append(seperator).Append(dept.FullName)
                                .Append(seperator).Append(dept.DeptPath).Append(seperator).Append(dept.Unit).Append(seperator).Append(item.State)
                                .AppendLine();
                            break;
                        case OrgUnitType.User:
                            if (usersHeader)
                            {
                                usersHeader = false;
                                writer.WriteLine("用户ID,用户昵称,用户账号,用户电话,用户邮箱,操作");
                            }

                            UserEntity user = item.User;
                            sb.Append(user.Id).Append(seperator).Append(user.Name).Append(seperator).Append(user.LoginName).Append(seperator).Append(user.Mobile)
                                .Append(seperator).Append(user.Email).Append(seperator).Append(item.State)
                                .AppendLine();
                            break;
                    }

                    if (sb.Length > 0)
                    {
                        writer.Write(sb);
                        sb.Clear();
                    }
                }

                await writer.FlushAsync();
            }

            return filename;
        }

#if REPEATED_PIECE // merged into OrgUnit below
        class OrgUnit
        {
            /// <summary>
            /// The child list is created only on first access. Reading SubUnits always creates it,
            /// so the list is never null, just empty.
            /// </summary>
            readonly static Func<IList<OrgUnit>> Factory = () => new List<OrgUnit>();
            readonly Lazy<IList<OrgUnit>> _childUnits = new Lazy<IList<OrgUnit>>(Factory);

            public OrgUnit(object id, DepartmentEntity department, UserEntity user)
            {
                Id = id ?? throw new ArgumentNullException(nameof(id));

                User = user;
                Department = department;
                // A unit given no department is typed as User, even if user is also null.
                Type = department != null ? OrgUnitType.Dept : OrgUnitType.User;
            }

            public object Id { get; set; }
            public OrgUnitType Type { get; }

            public DataRowState State { get; set; }
            public UserEntity User { get; }
            public DepartmentEntity Department { get; }
            public IList<OrgUnit> SubUnits => _childUnits.Value;
        }
#endif
        public enum OrgUnitType
        {
            Dept, User
        }

        /// <summary>
        /// LDAP同步结构
        /// </summary>
        public class OrgUnit
        {
            // From the directory-reading piece (OrganizationRepository.UnitTree.cs): the constructor and
            // SubUnits, created only on first access and never null.
            readonly static Func<IList<OrgUnit>> Factory = () => new List<OrgUnit>();
            readonly Lazy<IList<OrgUnit>> _childUnits = new Lazy<IList<OrgUnit>>(Factory);

            public OrgUnit(object id, DepartmentEntity department, UserEntity user)
            {
                Id = id ?? throw new ArgumentNullException(nameof(id));

                User = user;
                Department = department;
                // A unit given no department is typed as User, even if user is also null.
                Type = department != null ? OrgUnitType.Dept : OrgUnitType.User;
            }

            public OrgUnit(UserEntity user) : this(user.Id, null, user)
            {
            }

            public IList<OrgUnit> SubUnits => _childUnits.Value;

            public OrgUnitType Type { get; set; }

            public DepartmentEntity Department { get; set; }

            public UserEntity User { get; set; }

            /**
             * 以LDAP为基准的dept_id
             */
            public object Id { get; set; }

            public JObject Extend { get; set; }

            public JObject Link { get; protected set; }

            public Dictionary<string, object> Changelog { get; } = new Dictionary<string, object>();

            /// <summary>
            /// 是否与数据库中的对象具有相同的记录
            /// </summary>
            public bool SameMapping { get; set; }

            public DataRowState State { get; set; }

            public int Seq { get; set; }

            public List<OrgUnit> Children { get; } = new List<OrgUnit>();

            public OrgUnit Owner { get; set; }

            // Read by the directory sync (OrganizationRepository.LdapSync.cs): the entry's class and its
            // attribute values (the first of each), which ConvertToOrgUnit fills.
            public OrgObjectClass ObjectClass => Type == OrgUnitType.Dept ? OrgObjectClass.OrganizationalUnit : OrgObjectClass.User;

            public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public string GetObjectGuid() => Id?.ToString();

            public bool TryGetPropertyValue(string name, out string value) => Properties.TryGetValue(name, out value) && value != null;

            public string GetLoginName() => User?.LoginName ?? (TryGetPropertyValue("samaccountname", out var login) ? login : Department?.Name);

            /// <summary>
            /// Marks the directory user as new under the given login name.
            /// </summary>
            public void CreateNewUser(string loginName, string password)
            {
                User.LoginName = loginName;
                User.Password = password ?? string.Empty;
                State = DataRowState.Added;
            }
        }

        public enum OrgObjectClass
        {
            OrganizationalUnit, User
        }

        // userAccountControl flags of a directory account (only those read here).
        [Flags]
        enum UserFlags
        {
            ACCOUNTDISABLE = 0x0002
        }
        #endregion
    }
}
