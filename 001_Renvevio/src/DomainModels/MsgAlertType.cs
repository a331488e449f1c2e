/*
 * Flags for whom a message alerts; they combine, so Next | Prev is 3.
 */
using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// 消息提醒方式
    /// </summary>
    [Flags]
    public enum MsgAlertType
    {
        None = 0x0,

        Next = 0x1,

        Prev = 0x2,

        Head = 0x4
    }
}
