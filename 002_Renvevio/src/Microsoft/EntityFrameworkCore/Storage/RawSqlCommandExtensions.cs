namespace Microsoft.EntityFrameworkCore.Storage
{
    using System;
    using System.Runtime.CompilerServices;
    using Renvevio.DomainModels;

    /// <summary>
    /// 原始 Sql Command 扩展方法
    /// </summary>
    public static class RawSqlCommandExtensions
    {
        /// <summary>
        /// 读取输出参数
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="command"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T ReadOutput<T>(this RawSqlCommand command, object obj)
        {
            // Only RawSqlCommandBase can supply an output value; any other command falls back to
            // obj.
            var value = command is RawSqlCommandBase raw ? raw.ReadOutput() : obj;
            // Invariant culture keeps numeric and date text parsing independent of thread culture.
            // A null value throws for value types.
            return (T) System.Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
