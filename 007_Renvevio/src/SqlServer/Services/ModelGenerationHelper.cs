/*
 * Turns off SQL Server value generation for whatever model element it is given, by writing the
 * provider's value-generation-strategy annotation with the value None.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Renvevio.Interfaces;

namespace Renvevio.SqlServer.Services
{
    class ModelGenerationHelper : IModelGenerationHelper
    {

        public ModelGenerationHelper()
        {
            // The annotation is built once per helper and reused for every call.
            _nonValueGeneration = new Annotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.None);
        }

        public void PropertyWithoutValueGeneration(IMutableAnnotatable mutableAnnotatable)
        {
            mutableAnnotatable.SetAnnotation(_nonValueGeneration.Name, _nonValueGeneration.Value);
        }

        Annotation _nonValueGeneration;

    }
}
