namespace Renvevio.DomainModels
{
    /// <summary>
    /// Kinds of scheduled job; values are positional from 0.
    /// </summary>
    public enum CronJobType
    {
        WriteFormula,
        Ldap,
        WorkWeChat,
        DingTalk
    }
}
