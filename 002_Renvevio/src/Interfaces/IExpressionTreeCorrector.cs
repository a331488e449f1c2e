using Zennemex.Renvevio.Sql.Ast;
using System;
using System.Collections.Generic;
using Renvevio.DomainModels;
using Zennemex.Renvevio.Sql;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// Inspects SQL syntax trees: extracts fragments and detects aggregate functions.
    /// </summary>
    public interface IExpressionTreeCorrector
    {
        /// <summary>
        /// 提取表达式树节点，将符合深度的节点提升至当前节点
        /// 将所有节点合并成表达式
        /// type = true: 符合提取深度的表达式返回：表达式中属性为0，符合提取深度的参数为1
        /// type = false: 不符合提取深度的表达式返回：表达式中属性为1，符合提取深度的参数为0
        /// </summary>
        /// <param name="tree">语法树</param>
        /// <param name="mode">true=提取深度符合条件的节点 false=提取深度不符合条件的节点，true=符合条件的表达式 false=不符合的表达式</param>
        /// <returns></returns>
        int ExtractFragment(SqlFragment tree, VisitorMode mode, out List<SqlFragment> list);

        /// <summary>
        /// 提取表达式树节点
        /// </summary>
        /// <param name="tree"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        IList<SqlFragment> Extract(SqlFragment tree, Func<SqlFragment, bool> predicate);

        /// <summary>
        /// 是否有聚合函数
        /// </summary>
        /// <param name="tree"></param>
        /// <returns></returns>
        bool HasAggregateFunction(SqlFragment tree);

        /// <summary>
        /// Function types counted as aggregates by HasAggregateFunction.
        /// </summary>
        IReadOnlyCollection<SqlFunctionType> AggregateFunction();
    }

}
