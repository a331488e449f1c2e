/*
 * Resolves the project that the current request works against and exposes its database and
 * scheduler settings. The key comes lazily from the "p_sid" claim of the HTTP user. On first use
 * of a config-backed member, EnsureConfig looks the project up through the project manager and
 * caches it in _solution. Changing Key to a different value drops that cache, so the next access
 * reloads it. Inject supplies a project directly, but only before one has been loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public sealed class CurrentProject : ICurrentDbConnection, IMutableAnnotatable, IAnnotatable
    {
        private readonly IProjectManager _manager;
        private RenvevioProject _solution;
        private Lazy<string> _lazy;

        public CurrentProject(IProjectManager manager, IHttpContextAccessor accessor)
        {
            _manager = manager;
            // The claim is read on the first Key access, not here; with no HttpContext, or no such
            // claim, Key is null.
            _lazy = new Lazy<string>(() => accessor.HttpContext?.User.FindFirst(e => e.Type == "p_sid")?.Value);
        }

        /// <inheritdoc />
        public string Key
        {
            get => _lazy.Value;
            set
            {
                // Reading _lazy.Value here forces the claim lookup; assigning the same key keeps
                // the cached project.
                if (value != _lazy.Value)
                {
                    // Pre-initialized Lazy, so later reads return this value without touching the
                    // claims.
                    _lazy = new Lazy<string>(value);
                    _solution = null;
                }
            }
        }

        /// <inheritdoc />
        public int Type
        {
            get
            {
                EnsureConfig();
                return _solution.DatabaseType;
            }
        }

        /// <inheritdoc />
        public string ConnectionString
        {
            get
            {
                EnsureConfig();

                // A null, empty or whitespace-only connection string is rejected instead of being
                // returned.
                if (string.IsNullOrWhiteSpace(_solution?.Control.Connection))
                {
                    throw new ArgumentNullException(nameof(ConnectionString));
                }

                return _solution.Control.Connection;
            }
        }

        /// <inheritdoc />
        public string InvariantKey
        {
            get
            {
                EnsureConfig();
                var annotation = _solution.Control.FindAnnotation("invariant.key");
                if (annotation?.Value == null)
                {
                    throw new ArgumentException("Solution missing invariant key");
                }

                // Non-string annotation values are turned into text with ToString.
                return !(annotation.Value is string s) ? annotation.Value.ToString() : s;
            }
        }

        /// <inheritdoc />
        public string Scheduler
        {
            get
            {
                EnsureConfig();
                var annotation = _solution.Control.FindAnnotation("invariant.scheduler");
                if (annotation?.Value == null)
                {
                    throw new ArgumentException("Solution missing invariant key");
                }

                return !(annotation.Value is string s) ? annotation.Value.ToString() : s;
            }
        }

        /// <summary>
        /// Reads and writes go to the loaded project's Control, loading the project first if
        /// needed.
        /// </summary>
        public object this[string name]
        {
            get
            {
                EnsureConfig();
                return _solution.Control[name];
            }
            set
            {
                EnsureConfig();
                _solution.Control[name] = value;
            }
        }

        #region IAnnotatable

        /// <inheritdoc />
        public IAnnotation AddAnnotation(string name, object value)
        {
            // Unlike the indexer, these members do not call EnsureConfig; before a project is
            // loaded, Add, Find and Get return null and Set does nothing.
            return _solution?.Control.AddAnnotation(name, value);
        }

        public IAnnotation FindAnnotation(string name)
        {
            return _solution?.Control.FindAnnotation(name);
        }

        public IEnumerable<IAnnotation> GetAnnotations()
        {
            return _solution?.Control.GetAnnotations();
        }

        public IAnnotation RemoveAnnotation(string name)
        {
            return _solution.Control.RemoveAnnotation(name);
        }

        public void SetAnnotation(string name, object value)
        {
            _solution?.Control.SetAnnotation(name, value);
        }

        /// <inheritdoc />
        /// <summary>
        /// Gets the value of the annotation with the given name.
        /// </summary>
        /// <param name="name"> The annotation name. </param>
        /// <returns> The value of the annotation. </returns>
        object IAnnotatable.this[string name] => this[name];

        #endregion

        /// <inheritdoc />
        public void Inject(RenvevioProject project)
        {
            // This also fails once EnsureConfig has loaded a project.
            if (_solution != null)
            {
                throw new InvalidOperationException($"{nameof(CurrentProject)} state is not null");
            }

            // Key must be set before _solution: the Key setter clears _solution when the key
            // changes, so the reverse order would discard the injected project.
            Key = project.Key;
            _solution = project;
        }

        private void EnsureConfig()
        {
            if (_solution != null) return;
            // Linear search over the manager's projects for an exact key match.
            _solution = _manager.FirstOrDefault(e => e.Key == Key);
            if (_solution == null)
            {
                throw new ArgumentNullException($"Config solution of {Key} return null result");
            }
        }
    }
}
