/*
 * Kinds of credential, numbered explicitly from 1 to 8. Members after Resetpwd count on
 * implicitly, so LoginState is 9 and ImportData is 15, and inserting a member shifts every later
 * value.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// 凭据类型
    /// </summary>
    public enum CredentialType
    {
        Template = 1,
        Report = 2,
        Workflow = 3,
        Chart = 4,
        PendingDeleteReport = 5,
        DataView = 6,
        Strategy = 7,
        Resetpwd = 8,
        LoginState,
        RegisterActivation,
        // Appended from the callers, inferred
        Admin,
        ChangeEmail,
        ExportData,
        ExportFull,
        ImportData
    }
}
