/*
 * Wraps an existing migration operation in a new MigrationOperation that exposes it read-only and
 * lets callers report its failure: handlers attach to FailedEvent, and RaiseFailedEvent invokes
 * them with the wrapper as sender.
 */
namespace Microsoft.EntityFrameworkCore.Migrations.Operations
{
    using System;
    using Microsoft.EntityFrameworkCore.Migrations.Operations;
    using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
    using Renvevio.Interfaces;

    /// <summary>
    /// 添加已检查操作项
    /// </summary>
    public class AddCheckedOperation : MigrationOperation
    {
        /// <summary>
        /// 初始化当前 AddCheckedOperation 类的新实例
        /// </summary>
        /// <param name="operation">添加或更新操作项实例</param>
        public AddCheckedOperation(MigrationOperation operation)
        {
            // The wrapped operation is stored as given; null is not rejected here.
            this.Operation = operation;
        }

        /// <summary>
        /// 生成操作
        /// </summary>
        public MigrationOperation Operation
        {
            get;
        }

        #region Event

        /// <summary>
        /// 失败时发生
        /// </summary>
        public event FailedEventHandler FailedEvent;

        /// <summary>
        /// 引发失败事件
        /// </summary>
        public void RaiseFailedEvent()
        {
            // Does nothing when no handler is attached; EventArgs.Empty carries no failure
            // details.
            this.FailedEvent?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
