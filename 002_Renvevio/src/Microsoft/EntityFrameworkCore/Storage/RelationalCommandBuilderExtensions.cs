/*
 * Adds two kinds of parameters to a relational command builder: AddParameter wraps a syntax-tree
 * node with its table and column in a DynamicExpressionParameter, and AddRawParameter wraps a
 * plain value with a DbType in a RawExpressionParameter. Both check their arguments first and
 * return the result of the builder's own AddParameter.
 */
namespace Microsoft.EntityFrameworkCore.Storage
{
    using System.Data;
    using Renvevio;
    using Renvevio.DomainModels;
    using Renvevio.Expressions;

    /// <summary>
    /// 关系型命令构造器扩展
    /// </summary>
    internal static class RelationalCommandBuilderExtensions
    {
        #region Methods

        /// <summary>
        /// 添加参数
        /// </summary>
        /// <param name="commandBuilder">关系命令构造器</param>
        /// <param name="invariantName">不经常更改的名称</param>
        /// <param name="parameterType">参数类型</param>
        /// <param name="astNode">抽象语法树节点</param>
        /// <param name="table">数据表实例</param>
        /// <param name="column">数据字段实例</param>
        /// <returns></returns>
        public static IRelationalCommandBuilder AddParameter(this IRelationalCommandBuilder commandBuilder, string invariantName, ParameterType parameterType, object astNode, DataSheetEntity table, DataFieldEntity column)
        {
            Check.NotNull(commandBuilder, nameof(commandBuilder));
            Check.NotEmpty(invariantName, nameof(invariantName));
            // Only the node is checked; table and column may be null and are passed through as
            // given.
            Check.NotNull(astNode, nameof(astNode));

            return commandBuilder.AddParameter(new DynamicExpressionParameter(invariantName, parameterType, astNode, table, column));
        }

        /// <summary>
        /// 添加原始参数
        /// </summary>
        /// <param name="commandBuilder">关系型命令构建器</param>
        /// <param name="invariantName">不变的名称</param>
        /// <param name="dbType">数据库类型</param>
        /// <param name="value">参数值</param>
        /// <returns></returns>
        public static IRelationalCommandBuilder AddRawParameter(this IRelationalCommandBuilder commandBuilder, string invariantName, DbType dbType, object value)
        {
            Check.NotNull(commandBuilder, nameof(commandBuilder));
            Check.NotEmpty(invariantName, nameof(invariantName));

            // Unlike AddParameter, the value is not checked, so a null value reaches
            // RawExpressionParameter as is.
            return commandBuilder.AddParameter(new RawExpressionParameter(invariantName, dbType, value));
        }

        #endregion
    }
}
