/*
 * Declares a single awaitable step that initializes a given project.
 */
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface ISolutionInitializer
    {
        Task Initialize(RenvevioProject project);
    }
}
