/*
 * Unzips a gzip byte array, reads it as UTF-8 text without a byte order mark, replaces text in it,
 * and zips the result again into a new array.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Text edits on a syntax tree stored by ExpressionFragmentSerializer (gzip of UTF-8 XML).
    /// </summary>
    public static class XmlBinaryExtensions
    {
        public static byte[] ReplaceTableName(this byte[] bytes, string oldValue, string newValue)
        {
            using var source = new MemoryStream(bytes);
            using var gzip = new GZipStream(source, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, new UTF8Encoding(false));
            // string.Replace is ordinal and replaces every occurrence anywhere in the XML, not
            // only where a table name stands.
            var xml = reader.ReadToEnd().Replace(oldValue, newValue);

            using var target = new MemoryStream();
            // leaveOpen keeps target usable after the gzip stream is disposed, which writes its
            // last block, so ToArray must come after this block.
            using (var output = new GZipStream(target, CompressionMode.Compress, leaveOpen: true))
            {
                var data = new UTF8Encoding(false).GetBytes(xml);
                output.Write(data, 0, data.Length);
            }
            return target.ToArray();
        }
    }
}
