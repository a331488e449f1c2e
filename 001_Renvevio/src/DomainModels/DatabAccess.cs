/*
 * Bit flags for access; ReadWrite is 3, the same as Read | Write.
 */
using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// 访问权限
    /// </summary>
    [Flags]
    public enum DatabAccess
    {
        Read = 0x1,
        Write = 0x2,
        ReadWrite = 0x3
    }
}
