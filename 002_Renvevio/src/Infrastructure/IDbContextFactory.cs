/*
 * Create returns a DbContext, with init false unless given; Clone returns another.
 */
using Microsoft.EntityFrameworkCore;

namespace Renvevio.Infrastructure
{
    public interface IDbContextFactory
    {
        DbContext Create(bool init = false);

        DbContext Clone();
    }
}
