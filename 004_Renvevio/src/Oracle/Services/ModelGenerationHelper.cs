/*
 * Marks a model element so the Oracle provider generates no values for it, by setting the
 * "Oracle:ValueGenerationStrategy" annotation to None.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Renvevio.Interfaces;
using Oracle.EntityFrameworkCore.Metadata;

namespace Renvevio.Oracle.Services
{
    internal class ModelGenerationHelper : IModelGenerationHelper
    {
        private readonly Annotation _nonValueGeneration;

        public ModelGenerationHelper()
        {
            // The annotation is built once per helper instance and its name and value are copied
            // onto each element passed in.
            _nonValueGeneration = new Annotation(
                "Oracle:ValueGenerationStrategy",
                OracleValueGenerationStrategy.None);
        }

        public void PropertyWithoutValueGeneration(IMutableAnnotatable mutableAnnotatable)
        {
            mutableAnnotatable.SetAnnotation(_nonValueGeneration.Name, _nonValueGeneration.Value);
        }
    }
}
