/*
 * Keeps a list of solution entries as JSON under a "Solutions" array in a config file one folder
 * above the working directory. GetSolutions and SaveSolutions read or replace the whole list at
 * once. AddAsync, MoveAsync, RemoveAsync and UpdateAsync each reload the file into
 * _configurationRoot, change its Solutions array in place through _configuration, and write the
 * root back. Because each edit starts with LoadConfiguration, those two fields are overwritten on
 * every call. The async methods do their file work synchronously and return a completed task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio.Interfaces;
using Renvevio.Options;
using Formatting = Newtonsoft.Json.Formatting;

namespace Renvevio.Services
{
    public class LocalJsonProjectStore : IProjectStore
    {
        private readonly ILogger _logger;
        /// <summary>
        /// A relative path, so the File calls resolve it against the current directory each time;
        /// the constructor creates the same folder from that directory, but not the file.
        /// </summary>
        private readonly string _config = Path.Combine("..", "config", "renvevio.cfg");
        /// <summary>
        /// _configurationRoot is the whole document last read by LoadConfiguration; _configuration
        /// is its Solutions array itself, not a copy, so edits to it are what SaveConfiguration
        /// writes.
        /// </summary>
        private JObject _configurationRoot;
        private JArray _configuration;

        public LocalJsonProjectStore(ILogger<LocalJsonProjectStore> logger)
        {
            _logger = logger;
            var dictionary = Path.Combine(Directory.GetCurrentDirectory(), "..", "config");
            if (!Directory.Exists(dictionary))
            {
                Directory.CreateDirectory(dictionary);
            }
        }

        /// <summary>
        /// Returns an empty list when the file is missing; read or parse failures are logged and
        /// rethrown; entries failing TryParseSolution are dropped silently.
        /// </summary>
        public IList<Options.Solution> GetSolutions()
        {
            var values = new List<Options.Solution>();
            try
            {
                if (File.Exists(_config))
                {
                    using var stream = new StreamReader(_config);
                    using var json = new JsonTextReader(stream);
                    var rootJobject = JObject.Load(json);
                    // A root with no Solutions key, or with a non-array value there, yields an
                    // empty list just as a missing file does; array items that are not objects are
                    // skipped by OfType.
                    if (rootJobject["Solutions"] is JArray jSolutions)
                    {
                        values.AddRange(
                            jSolutions.OfType<JObject>().Select(e =>
                                {
                                    if (TryParseSolution(e, out var item))
                                    {
                                        return item;
                                    }
                                    return null;
                                })
                                .Where(e => e != null)
                            );
                    }
                }

            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Load solutions from file {0} failed.", _config);
                throw;
            }
            return values;
        }

        public void SaveSolutions(IList<Options.Solution> solutions)
        {
            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };

                // The file is rewritten from the given list alone, so entries on disk that are not
                // in solutions are gone after this call; unlike GetSolutions, a failure here is
                // logged and not rethrown.
                var all = new SolutionOption { Solutions = solutions.ToArray() };
                using var stream = new StreamWriter(_config);
                stream.Write(JsonConvert.SerializeObject(all, settings));
                _logger.LogInformation("Save solutions to file {0} succeed", _config);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Save solutions to file {0} failed.", _config);
            }
        }

        public Task AddAsync(Options.Solution solution)
        {
            LoadConfiguration();
            // The new entry goes to the end of the array; no check is made for an entry that
            // already uses the same key, so duplicates can be stored.
            _configuration?.Add(ToJObject(solution));
            SaveConfiguration();
            return Task.CompletedTask;
        }

        public Task MoveAsync(Options.Solution solution)
        {
            LoadConfiguration();
            // The key is spliced into a JSONPath filter unescaped, so a key containing a single
            // quote will not match or will make the path invalid; only the first of several
            // entries sharing the key is moved.
            if (_configuration?.SelectTokens(string.Format("$[?(@.Key=='{0}')]", solution.Key)).FirstOrDefault() is JToken jOrigin)
            {
                var originIndex = _configuration.IndexOf(jOrigin);
                // Seq is clamped to an index that is valid before removal: with 5 entries, a Seq
                // of 9 gives 4 and -2 gives 0. Moving from index 1 to 4 removes first, which
                // leaves 4 entries, so 4 equals Count and the entry is appended at the end.
                var newIndex = Math.Max(0, Math.Min(_configuration.Count - 1, solution.Seq));
                if (originIndex != newIndex)
                {
                    _configuration.RemoveAt(originIndex);
                    if (newIndex >= _configuration.Count)
                    {
                        _configuration.Add(jOrigin);
                    }
                    else
                    {
                        _configuration.Insert(newIndex, jOrigin);
                    }
                    SaveConfiguration();
                }
            }
            return Task.CompletedTask;
        }

        public Task RemoveAsync(Options.Solution solution)
        {
            LoadConfiguration();
            if (_configuration?.SelectTokens(string.Format("$[?(@.Key=='{0}')]", solution.Key)).FirstOrDefault() is JToken jTarget)
            {
                // Only the first entry with the key is removed; when none matches, the file is not
                // written.
                _configuration.Remove(jTarget);
                SaveConfiguration();
            }
            return Task.CompletedTask;
        }

        public Task UpdateAsync(Options.Solution solution)
        {
            LoadConfiguration();
            for (var i = 0; i < _configuration.Count; i++)
            {
                // Entries are matched by Key in order, and only the first match is replaced and
                // saved; with no match nothing is written.
                if (_configuration[i] is not JObject jRed) continue;
                if (jRed["Key"].Value<string>() != solution.Key) continue;
                // The replacement is built by ToJObject, so a stored field it does not emit is
                // lost, and an empty Password drops the saved one.
                _configuration[i] = ToJObject(solution);
                SaveConfiguration();
                break;
            }
            return Task.CompletedTask;
        }

        private void LoadConfiguration()
        {
            if (File.Exists(_config))
            {
                using var stream = new StreamReader(_config);
                using var json = new JsonTextReader(stream);

                _configurationRoot = JObject.Load(json);
            }
            else
            {
                _configurationRoot = new JObject();
            }

            // When the root lacks a Solutions array, a new one is attached to it so that later
            // edits through _configuration reach the saved document.
            if (_configurationRoot["Solutions"] is JArray jSolutions)
            {
                _configuration = jSolutions;
            }
            else
            {
                _configuration = new JArray();
                _configurationRoot["Solutions"] = _configuration;
            }
        }

        private void SaveConfiguration()
        {
            // This returns early if no LoadConfiguration has run; write failures are logged and
            // swallowed, so callers cannot tell that a write failed.
            if (_configurationRoot == null || _configuration == null)
            {
                return;
            }
            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };

                using var stream = new StreamWriter(_config);
                stream.Write(JsonConvert.SerializeObject(_configurationRoot, settings));
                _logger.LogInformation("Save configuration to file {0} succeed.", _config);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Save configuration to file {0} failed.", _config);
            }
        }

        private JObject ToJObject(Options.Solution solution)
        {
            var item = new JObject
            {
                ["Key"] = solution.Key,
                ["ServerType"] = solution.ServerType,
                ["Connection"] = solution.Connection,
                ["SystemName"] = solution.SystemName,
                ["InActive"] = solution.InActive
            };
            // Password is written only when it is non-empty, so an entry saved without one carries
            // no Password key at all.
            if (!string.IsNullOrEmpty(solution.Password))
            {
                item["Password"] = solution.Password;
            }
            return item;
        }

        private bool TryParseSolution(JObject input, out Options.Solution value)
        {
            if (input == null)
            {
                value = null;
                return false;
            }

            value = input.ToObject<Options.Solution>();
            // An entry counts as valid only when Key, ServerType, Connection and SystemName are
            // all non-blank; GetSolutions drops the rest.
            if (string.IsNullOrWhiteSpace(value.Key) ||
                string.IsNullOrWhiteSpace(value.ServerType) ||
                string.IsNullOrWhiteSpace(value.Connection) ||
                string.IsNullOrWhiteSpace(value.SystemName))
            {
                return false;
            }
            // A missing InActive key is read as an active entry.
            if (input.ContainsKey("InActive") == false)
            {
                value.InActive = false;
            }
            return true;
        }
    }
}
