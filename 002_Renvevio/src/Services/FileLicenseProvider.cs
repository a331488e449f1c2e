/*
 * Supplies a license string read lazily from a file named server.nks, looked for first in a config
 * folder beside the working directory, then in the working directory itself. The first read caches
 * the trimmed text, and a missing file or a read error caches an empty string instead, so later
 * reads never search or open the file again. Priority reports a fixed value of 1.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class FileLicenseProvider : ILicenseProvider
    {
        private const string FileName = "server.nks";
        private readonly ILogger _logger;
        private string _content;

        public FileLicenseProvider(ILogger<FileLicenseProvider> logger)
        {
            _logger = logger;
        }

        public string License
        {
            get
            {
                if (_content == null)
                {
                    // For example, a working directory of /app/bin resolves to
                    // /app/config/server.nks.
                    string path = Path.Combine(Directory.GetCurrentDirectory(), "..", "config", FileName);
                    if (!File.Exists(path))
                    {
                        path = Path.Combine(Directory.GetCurrentDirectory(), FileName);
                    }
                    if (File.Exists(path))
                    {
                        try
                        {
                            using (var stream = new StreamReader(path, Encoding.UTF8))
                            {
                                // Trimming drops surrounding whitespace such as a trailing
                                // newline.
                                _content = stream.ReadToEnd().Trim();
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Readin license configuration error from file {0}", path);
                        }
                    }
                    // Caching empty after a failed or skipped read means the lookup runs only once
                    // and callers get empty rather than null.
                    if (_content == null)
                    {
                        _content = string.Empty;
                    }
                }
                return _content;
            }
        }

        public int Priority => 1;
    }
}
