/*
 * Exposes a single Entity Framework Core DbContext through a read-only Context property.
 */
using Microsoft.EntityFrameworkCore;

namespace Renvevio.Interfaces
{
	public interface ITransientDbContextProvider
	{
		DbContext Context { get; }
	}
}
