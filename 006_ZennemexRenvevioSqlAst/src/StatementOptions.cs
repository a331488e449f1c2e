/*
 * Insert modes and isolation levels with explicit values, where None = 0 is each enum's default.
 */
using System;

namespace Zennemex.Renvevio.Sql.Ast
{
    public enum InsertOption
    {
        None = 0,
        Into = 1,
        Over = 2
    }

    public enum IsolationLevel
    {
        None = 0,
        ReadCommitted = 1,
        ReadUncommitted = 2,
        RepeatableRead = 3,
        Serializable = 4,
        Snapshot = 5
    }
}
