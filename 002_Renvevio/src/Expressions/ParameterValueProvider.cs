/*
 * Chooses which registered parameter value source supplies each relational parameter. Sources are
 * kept in descending Priority order. Both lookup methods walk that list, ask only the sources
 * whose Accept returns true, and stop at the first one that handles the parameter. TryAddRowSource
 * parses a JSON row and, if it is an object, registers a DataRowValueSource for it, which
 * AddSource positions by its priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data.Common;
using Microsoft.Extensions.Logging;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    public class ParameterValueProvider : Renvevio.Interfaces.IParameterValueProvider
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Both lookups walk this list in order, and AddSource changes it in place, so registration
        /// and lookup share this state.
        /// </summary>
        private List<IParameterValueSource> Sources { get; }

        public ParameterValueProvider(ILogger<ParameterValueProvider> logger, IEnumerable<IParameterValueSource> sources)
        {
            _logger = logger;
            // OrderByDescending is a stable sort, so sources with equal priority keep the order in
            // which they were injected.
            Sources = sources.OrderByDescending(e => e.Priority).ToList();
        }

        public void AddDbParameter(DbCommand command, IRelationalParameter parameter)
        {
            // If no accepted source returns true, this method adds nothing to the command and logs
            // nothing.
            foreach (var source in Sources.Where(s => s.Accept(parameter)))
            {
                if (source.AddDbParameter(command, parameter))
                {
                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug($"AST parameter {parameter} processed by {source.GetType()}");
                    }

                    break;
                }
            }
        }

        public (string,Type,object) GetDbParameter(IRelationalParameter parameter)
        {
            foreach (var source in Sources.Where(s => s.Accept(parameter)))
            {
                var result = source.GetDbParameter(parameter);
                // The first accepted source that returns a non-null name wins, and its tuple is
                // returned unchanged.
                if (result.Item1!=null)
                {
                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug($"AST parameter {parameter} processed by {source.GetType()}");
                    }

                    return result;
                }
            }
            return (null, null, null);
        }

        public bool TryAddRowSource(string row, out IParameterValueSource source)
        {
            source = null;
            Newtonsoft.Json.Linq.JToken token;
            try
            {
                // A null row is parsed as an empty string, and text that fails to parse yields
                // false instead of an exception.
                token = Newtonsoft.Json.Linq.JToken.Parse(row ?? string.Empty);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return false;
            }
            // Valid JSON that is not an object, such as an array or a number, is rejected and no
            // source is added.
            if (!(token is Newtonsoft.Json.Linq.JObject))
            {
                return false;
            }
            source = new DataRowValueSource(token);
            AddSource(source);
            return true;
        }

        /// <summary>
        /// The priority of a source decides the order the sources are added
        /// </summary>
        public void AddSource(IParameterValueSource source)
        {
            // Example: with priorities [5, 0, 0], a new source of priority 0 matches at index 1
            // and is inserted there, ahead of the existing equal-priority sources, giving [5, 0
            // (new), 0, 0].
            var index = Sources.FindIndex(e => e.Priority <= source.Priority);
            // FindIndex returns -1 when every source has higher priority, and the new source is
            // then appended last, keeping the descending order.
            Sources.Insert(index < 0 ? Sources.Count : index, source);
        }
    }
}
