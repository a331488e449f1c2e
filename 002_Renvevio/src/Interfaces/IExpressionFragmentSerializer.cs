/*
 * Converts class instances to and from XML binary bytes, and asynchronously compresses or
 * decompresses a chosen part of a TemplateStyleActionEntity.
 */
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IExpressionFragmentSerializer
    {
        byte[] CompressToXmlBinary<T>(T fragment) where T: class, new();

        T DecompressFromXmlBinary<T>(byte[] bytes) where T : class, new();

        Task CompressEntityAsync(TemplateStyleActionEntity entity);

        Task DecompressEntityAsync(TemplateStyleActionEntity entity, int part);
    }
}
