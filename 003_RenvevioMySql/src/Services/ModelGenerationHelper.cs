/*
 * Puts an annotation on any annotatable model element that sets the MySQL value generation
 * strategy to None. The annotation is built once in the constructor, and its name and value are
 * copied onto each element passed in.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Renvevio.DomainModels;

namespace Renvevio.MySql.Services
{
    class ModelGenerationHelper : Interfaces.IModelGenerationHelper
    {
        private Annotation _nonValueGeneration;

        public ModelGenerationHelper()
        {
            this._nonValueGeneration = new Annotation(
              "MySql:ValueGenerationStrategy",
              MySqlValueGenerationStrategy.None);
        }

        public void PropertyWithoutValueGeneration(IMutableAnnotatable mutableAnnotatable)
        {
            mutableAnnotatable.SetAnnotation(_nonValueGeneration.Name, _nonValueGeneration.Value);
        }
    }
}
