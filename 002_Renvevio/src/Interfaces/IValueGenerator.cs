/*
 * Declares a generic source of values, with a synchronous Next and an awaitable NextAsync.
 */
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
	public interface IValueGenerator<T>
	{
		T Next();
		Task<T> NextAsync();
	}
}
