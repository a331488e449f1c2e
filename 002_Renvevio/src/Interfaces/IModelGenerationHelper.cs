/*
 * Declares a single step that works on mutable EF Core model metadata.
 */
using Microsoft.EntityFrameworkCore.Metadata;

namespace Renvevio.Interfaces
{
    public interface IModelGenerationHelper
    {
        void PropertyWithoutValueGeneration(IMutableAnnotatable mutableAnnotatable);
    }
}
