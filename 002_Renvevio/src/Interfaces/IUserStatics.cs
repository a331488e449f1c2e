/*
 * Declares identity bookkeeping keyed by a solution string, a category and an id. Attach, which
 * also takes a limit and a refresh flag, and detach both return an int. The one-argument
 * IdentityDetach overload returns a read-only map of ints to collections.
 */
using System.Collections.Generic;

namespace Renvevio.Interfaces
{
	public interface IUserStatics
	{
		int IdentityAttach(string solution, int category, int id, int limit, bool refresh);
		int IdentityDetach(string solution, int category, int id);
		IReadOnlyList<int> IdentityRefresh(string solution, int category, int id);
		IReadOnlyDictionary<int, IReadOnlyCollection<int>> IdentityDetach(string solution);
	}
}
