using Microsoft.AspNetCore.StaticFiles;

namespace Microsoft.AspNetCore.Http
{
    /// <summary>
    /// The content type of a file extension, for files sent as downloads.
    /// </summary>
    public static class FileMimeType
    {
        private static readonly FileExtensionContentTypeProvider Provider = new FileExtensionContentTypeProvider();

        /// <summary>
        /// ".csv" to "text/csv"; an unknown extension gives "application/octet-stream".
        /// </summary>
        public static string GetMimeTypeFromExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return "application/octet-stream";
            var name = extension.StartsWith(".") ? extension : "." + extension;
            return Provider.TryGetContentType(name, out var contentType) ? contentType : "application/octet-stream";
        }
    }
}
