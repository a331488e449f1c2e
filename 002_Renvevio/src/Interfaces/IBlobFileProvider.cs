/*
 * Declares storage of a LargeFileEntity's content as files exposed through IFileInfo, with
 * thumbnails gated by content type and an integer size threshold.
 */
using Renvevio.DomainModels;
using System.IO;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace Renvevio.Interfaces
{

    public interface IBlobFileProvider
    {

        int ThumbnailSizeThreshold { get; }

        bool EnableThumbnail(string contentType);

        IFileInfo GetFileInfo(LargeFileEntity entity);

        IFileInfo GetThumbnailFileInfo(LargeFileEntity entity);

        /// <summary>
        /// Three overloads accept the content as an uploaded IFormFile, a byte array or a Stream,
        /// and each returns the written file's IFileInfo.
        /// </summary>
        Task<IFileInfo> WriteFileAsync(IFormFile formFile, LargeFileEntity entity);

        Task<IFileInfo> WriteFileAsync(byte[] file, LargeFileEntity entity);

        Task<IFileInfo> WriteFileAsync(Stream file, LargeFileEntity entity);

        Task BuildThumbnailAsync(string path, int size);

    }
}
