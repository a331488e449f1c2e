/*
 * Build receives an EF Core ModelBuilder to add model configuration to.
 */
using Microsoft.EntityFrameworkCore;

namespace Renvevio.Infrastructure
{
    public interface IConceptualModelBuilder
    {
        void Build(ModelBuilder modelBuilder);
    }
}
