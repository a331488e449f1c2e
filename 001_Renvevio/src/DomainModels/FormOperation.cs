/*
 * Operations on a form, numbered implicitly from Create at 0 to AnyWorkFlow at 17; inserting a
 * member renumbers every later one.
 */
namespace Renvevio.DomainModels
{
    public enum FormOperation
    {
        Create,
        Modify,
        Delete,
        Query,
        View,
        Copy,
        Export,
        Import,
        Print,
        Download,
        Lock,
        UnLock,
        Audit,
        AntiAudit,
        Invalidate,
        AuditPermission,
        Close,
        // Appended from the callers, inferred
        AnyWorkFlow
    }
}
