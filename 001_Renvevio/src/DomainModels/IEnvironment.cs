/*
 * A contract for a named-value environment tied to a DbContext. Values are set and read by name,
 * expressions are evaluated asynchronously, and WithParent links an enclosing environment.
 */
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
namespace Renvevio.DomainModels
{
    public interface IEnvironment
    {

        DbContext Current { get; }

        Task<string> GetValueAsync(string name);

        Task<string> EvaluateAsync(string expression, string notfoundvalue = null);

        /// <summary>
        /// 设置当前环境的前一个环境
        /// </summary>
        IEnvironment WithParent(IEnvironment parent);

        void SetValue(string name, object value);
    }
}
