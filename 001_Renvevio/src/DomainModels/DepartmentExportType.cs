/*
 * Holds the three string keys naming the directory sources departments can be exported from: LDAP,
 * WeChat Work and DingTalk.
 */
namespace Renvevio.DomainModels
{
    public class DepartmentExportType
    {
        public const string Ldap = "ldap";
        public const string WorkWeChat = "workweixin";
        public const string DingTalk = "dingtalk";
    }
}
