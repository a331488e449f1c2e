/*
 * Literal kinds with explicit values 0 to 10; an unset field defaults to Integer.
 */
using System;

namespace Zennemex.Renvevio.Sql.Ast
{
    public enum LiteralType
    {
        Integer = 0,
        Real = 1,
        Money = 2,
        Binary = 3,
        String = 4,
        Null = 5,
        Default = 6,
        Max = 7,
        Odbc = 8,
        Identifier = 9,
        Numeric = 10
    }
}
