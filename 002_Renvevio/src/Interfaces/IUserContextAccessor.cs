/*
 * Holds a settable UserContext and declares configuring it, detaching asynchronously and loading a
 * value under a string key.
 */
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
	public interface IUserContextAccessor
	{
		UserContext UserContext { get; set; }
		void Config(UserContext context);
		Task DetachAsync();
		Task LoadingAsync(string key, UserContext value);
	}
}
