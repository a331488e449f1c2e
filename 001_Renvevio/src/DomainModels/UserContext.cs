using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ProtoBuf;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Serialized with protobuf-net, so each ProtoMember number is the wire identity of a field;
    /// renumbering or reusing a number breaks data written earlier.
    /// </summary>
    /// <summary>
    /// Per-user switches carried with the profile. Nothing stores them yet, so each starts off.
    /// </summary>
    public class UserSetting
    {
        /// <summary>
        /// The user has a workspace whose default forms run when a step names no formula.
        /// </summary>
        public bool HasWorkspace { get; set; }
    }

    [ProtoContract]
    public class UserContext
    {

        [ProtoMember(1)]
        public int Id { get; set; }

        /// <summary>
        /// 姓名
        /// </summary>
        [ProtoMember(2)]
        public string Name { get; set; }

        /// <summary>
        /// 账号
        /// </summary>
        [ProtoMember(3)]
        public string LoginName { get; set; }

        /// <summary>
        /// 角色
        /// </summary>
        [ProtoMember(4)]
        public string Roles { get; set; }

        /// <summary>
        /// 部门Id
        /// </summary>
        [ProtoMember(5)]
        public int DeptId { get; set; }

        /// <summary>
        /// 部门名
        /// </summary>
        [ProtoMember(6)]
        public string DeptName { get; set; }

        /// <summary>
        /// 部门编码
        /// </summary>
        [ProtoMember(7)]
        public string DeptCode { get; set; }

        /// <summary>
        /// IP
        /// </summary>
        [ProtoMember(8)]
        public string Ip { get; set; }

        /// <summary>
        /// Solution
        /// </summary>
        [ProtoMember(9)]
        public string Solution { get; set; }

        /// <summary>
        /// 权限角色
        /// </summary>
        [ProtoMember(10)]
        public string PermissionRoles { get; set; }

        /// <summary>
        /// 兼职部门
        /// </summary>
        [ProtoMember(11)]
        public string PartTimeDeptName { get; set; }

        /// <summary>
        /// token
        /// </summary>
        [ProtoMember(12)]
        public long TokenStamp { get; set; }

        /// <summary>
        /// 公司名称
        /// </summary>
        [ProtoMember(13)]
        public string UnitName { get; set; }

        /// <summary>
        /// 公司代码
        /// </summary>
        [ProtoMember(14)]
        public string UnitCode { get; set; }

        /// <summary>
        /// 文件Id
        /// </summary>
        [ProtoMember(15)]
        public int Signature { get; set; }

        /// <summary>
        /// 部门路径Id
        /// </summary>
        [ProtoMember(16)]
        public string DeptFullPath { get; set; }
        
        /// <summary>
        /// 部门路径名
        /// </summary>
        [ProtoMember(17)]
        public string DeptFullName { get; set; }

        /// <summary>
        /// Per-user switches; not a ProtoMember, so not part of the cached profile.
        /// </summary>
        public UserSetting UserSet { get; } = new UserSetting();

        /// <summary>
        /// 创建字典
        /// </summary>
        /// <returns>字典</returns>
        public Dictionary<string, object> CreateDictionary()
        {
            // Only a positive Signature yields a value, wrapped as
            // {"data":[{"id":Signature,"name":"签名"}]}; zero or negative gives null under key "20".
            var signature = Signature > 0 ? new JObject { ["data"] = new JArray(new JObject { ["id"] = Signature, ["name"] = "签名" }) } : null;
            // Keys are fixed numeric codes read by callers, so changing one silently changes what
            // a lookup returns. Dates use the local clock, for example "2024/05/01" and
            // "2024/05/01 13:05:09".
            return new Dictionary<string, object>
            {
                { "1", Name },//Name
				{ "2", LoginName },//LoginName
				{ "3", DateTime.Now.ToString("yyyy/MM/dd") },//Date
				{ "4", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") },//LongDate
				{ "5", DeptName },//DeptName
				{ "6", DeptId.ToString() },//  DeptId
				{ "11",UnitName },//UnitName
                { "12",UnitCode },//UnitCode
				{ "15", Roles},
                { "16", Id.ToString() },//UserId
				{ "17", PartTimeDeptName },//PartTimeDeptName
				{ "18", Ip },//Ip
				{ "20", signature },
                { "21", DeptFullPath},
                { "22", DeptFullName},
            };
        }
    }

}
