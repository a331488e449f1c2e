using System.Collections.Generic;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 预解析器治
    /// </summary>
    public interface IExpressionTreeResolver
    {
        /// <summary>
        /// 读取时解析表达式树
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        IList<SqlFragment> Resolve(ExpressionContext context);
    }
}
