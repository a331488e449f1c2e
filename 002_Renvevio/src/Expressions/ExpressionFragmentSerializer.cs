/*
 * Stores an action's filter expression as GZip-compressed XML and restores it. CompressToXmlBinary
 * and DecompressFromXmlBinary are inverse generic helpers built on XmlSerializer and GZipStream.
 * CompressEntityAsync and DecompressEntityAsync apply them between the entity's AstFilter bytes
 * and the Where of its AST package, and log the time taken. The instance has one stopwatch, which
 * each entity call restarts.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
  /// <summary>
  /// 序列化/反序列后的表达式
  /// </summary>
  /// <remarks>
  /// 使用GZip&Xml#Binary二级压缩/解压缩表达式
  /// </remarks>
  public class ExpressionFragmentSerializer : IExpressionFragmentSerializer
  {
    private readonly ILogger _logger;
    private readonly Stopwatch _stopwatch;

    public ExpressionFragmentSerializer(ILogger<ExpressionFragmentSerializer> logger)
    {
      _logger = logger;
      _stopwatch = new Stopwatch();
    }

    public byte[] CompressToXmlBinary<T>(T fragment) where T : class, new()
    {
      using MemoryStream memoryStream = new MemoryStream(1024);
      XmlSerializer serializer = new XmlSerializer(typeof(T));
      // No BOM and no indentation. CloseOutput is false so that disposing the writer does not
      // close the memory stream, which is read next.
      var settings = new XmlWriterSettings()
      {
        CheckCharacters = false,
        CloseOutput = false,
        Encoding = new System.Text.UTF8Encoding(false),
        Indent = false
      };
      // The writer is disposed before the stream is read, so all buffered XML has been flushed
      // into it.
      using (var writer = XmlWriter.Create(memoryStream, settings))
      {
        serializer.Serialize(writer, fragment);
      }

      memoryStream.Seek(0, SeekOrigin.Begin);
      var bytes = memoryStream.ToArray();
      using MemoryStream target = new MemoryStream(1024);
      // leaveOpen keeps target usable after Close, and Close must come before ToArray because it
      // writes the final compressed block and the GZip footer.
      GZipStream gZipStream = new GZipStream(target, CompressionMode.Compress, leaveOpen: true);
      gZipStream.Write(bytes, 0, bytes.Length);
      gZipStream.Close();

      return target.ToArray();
    }

    public T DecompressFromXmlBinary<T>(byte[] bytes) where T : class, new()
    {
      using MemoryStream source = new MemoryStream(bytes);

      using MemoryStream target = new MemoryStream();
      GZipStream gZipStream = new GZipStream(source, CompressionMode.Decompress, leaveOpen: true);
      gZipStream.CopyTo(target);
      gZipStream.Close();

      // Rewinds so that the deserializer reads the decompressed XML from its start.
      target.Seek(0, SeekOrigin.Begin);
      XmlSerializer serializer = new XmlSerializer(typeof(T));
      return (serializer.Deserialize(target) as T);
    }

    public async Task CompressEntityAsync(TemplateStyleActionEntity entity)
    {
      _stopwatch.Restart();
      // Read right after Restart, so timecost is about zero and timecost2 covers roughly the whole
      // compression.
      var timecost = _stopwatch.ElapsedMilliseconds;
      var timecost2 = timecost;

      // Only the Where condition is stored; Having is always written as null.
      if (entity.AstPackage().Where != null)
      {
        var model = new SqlExpressions
        {
          Where = (BooleanExpression) entity.AstPackage().Where,
          Having = null
        };
        entity.AstFilter = CompressToXmlBinary(model);
        timecost2 = _stopwatch.ElapsedMilliseconds - timecost;
        _logger.LogInformation($"Compress filter object finished, timecost=[{timecost2}ms]");
      }
      else
      {
        // Clears old bytes when there is no filter.
        entity.AstFilter = null;
      }

      // The work is synchronous; awaiting a completed task only fits the async signature.
      await Task.CompletedTask;
    }

    public async Task DecompressEntityAsync(TemplateStyleActionEntity entity, int part)
    {
      _stopwatch.Restart();
      var timecost = _stopwatch.ElapsedMilliseconds;

      // 过滤条件
      if ((part & 2) != 0 && entity.AstFilter != null)
      {
        // Reached only when bit 2 of part is set and bytes exist. For example, part 2 or 3
        // decompresses the filter and part 1 does not, and a null AstFilter leaves Where
        // unchanged.
        var model = DecompressFromXmlBinary<SqlExpressions>(entity.AstFilter);
        entity.AstPackage().Where = model.Where;
        var timecost2 = _stopwatch.ElapsedMilliseconds - timecost;
        _logger.LogInformation($"Decompress filter object finished, timecost=[{timecost2}ms]");
      }

      await Task.CompletedTask;
    }
  }
}
