/*
 * Defines the claim type names that carry a user's id from WeChat, WeChat Work, DingTalk or LDAP.
 */
namespace Renvevio.DomainModels
{
    public class StaticClaimType
    {
        public const string WechatOpenId = "wechat_open_id";
        public const string WorkWechatOpenId = "work_wechat_open_id";
        public const string DingtalkOpenId = "ding_talk_open_id";
        public const string LdapId = "ldap_id";
    }
}
