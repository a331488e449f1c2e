using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Slave combines every part except Master, for example 0x2|0x4|0x8|0x10 = 0x1E.
    /// </summary>
    [Flags]
    public enum ExpressionPart
    {
        /// <summary>
        /// 选择项
        /// </summary>
        Master = 0x1,

        /// <summary>
        /// 过滤器
        /// </summary>
        Filter = 0x2,

        /// <summary>
        /// 列
        /// </summary>
        Column = 0x4,
        
        /// <summary>
        /// 关系
        /// </summary>
        Relation = 0x8,

        /// <summary>
        /// 条件
        /// </summary>
        Condition = 0x10,

        Slave = Filter | Column | Relation | Condition,

        // Names the repositories and the syntax tree use for the same bits.
        Query = Master,
        RuleFilter = Filter,
        Where = Filter,
        Having = Filter,
        Expression = Column,
        BasicExpression = Relation,
        ExecFilter = Condition,
        DataSearch = Master | Filter,
        BOTH = Master | Filter,
        Command = Master | Filter,
        CommandText = Master | Filter,
        ActionLock = Master | Filter,
        All = Master | Slave,
        Ast = All,
        Output = All,
        Body = All,
    }
}
