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
        DingTalk,

        // Names the department-sync steps go by elsewhere.
        DepartmentSyncBelle = Ldap,
        DepartmentSyncTalmeBex = WorkWeChat,
        DepartmentSyncIxtetro = DingTalk,

        /// <summary>
        /// Job Type (not step type) of a job that runs once at its trigger's start time.
        /// </summary>
        Onetime = 0,
    }
}
