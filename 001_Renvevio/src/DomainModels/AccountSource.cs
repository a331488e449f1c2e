/*
 * Where an account comes from, with None first at value 0.
 */
namespace Renvevio.DomainModels
{
    public enum AccountSource
    {
        None,//用户
        LDAP,
        DingTalk,
        WorkWechat,
    }
}
