/*
 * Gives option classes one helper that serializes an object to JSON and writes it into a config
 * folder one level above the current working directory. The helper never throws: it returns an
 * already completed task whose result is the caught exception, or null when the write succeeded.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Renvevio.Options
{
    public abstract class PersistOptionBase
    {
        protected Task<Exception?> PersistJson(string filename, Object config)
        {
            // Indented output keeps the file readable, null properties are left out, and reference
            // cycles are skipped instead of raising an error.
            JsonSerializerSettings settings = new JsonSerializerSettings { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore, ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
            Exception? exception = null;

            try
            {
                // The path depends on the working directory, not the program's location: with the
                // working directory at X/bin and filename onlineoffice.json, the file becomes
                // X/config/onlineoffice.json.
                string configFile = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "config", filename));
                string? dirName = Path.GetDirectoryName(configFile);

                // Creates the config folder on first save; CreateDirectory also builds any missing
                // parent folders.
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }

                using StreamWriter sw = new StreamWriter(configFile);
                // StreamWriter overwrites an existing file, so each call replaces the whole file,
                // and disposing it at the end of the scope flushes the text.
                sw.Write(JsonConvert.SerializeObject(config, settings));
            }
            catch (Exception ex)
            {
                // Any failure, such as a denied path or a serialization error, is returned instead
                // of thrown, so callers must check the result.
                exception = ex;
            }

            // All the work has already run synchronously before this line, so no asynchronous work
            // is pending.
            return Task.FromResult(exception);
        }
    }
}
