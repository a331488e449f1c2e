/*
 * Marks an EF Core model element as having no Npgsql value generation strategy by setting the
 * ValueGenerationStrategy annotation to None on any mutable annotatable it is given.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.Internal;
using Renvevio.Interfaces;

namespace Renvevio.Postgre.Services
{
    internal class ModelGenerationHelper: IModelGenerationHelper
    {
        private Annotation _nonValueGeneration;
        
        public ModelGenerationHelper()
        {
            // The annotation is built once per helper and only its name and value are passed on,
            // so every target receives the same pair.
            _nonValueGeneration = new Annotation(NpgsqlAnnotationNames.ValueGenerationStrategy,
                NpgsqlValueGenerationStrategy.None);
        }
        public void PropertyWithoutValueGeneration(IMutableAnnotatable mutableAnnotatable)
        {
            mutableAnnotatable.SetAnnotation(_nonValueGeneration.Name, _nonValueGeneration.Value);
        }
    }
}
