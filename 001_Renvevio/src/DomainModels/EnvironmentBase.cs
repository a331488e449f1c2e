/*
 * Holds named values in a case-insensitive dictionary and expands {name} placeholders in text by
 * looking each name up through the overridable GetValueAsync. SetValue fills the store,
 * EvaluateAsync reads it through GetValueAsync, and Reset empties it and drops the parent link set
 * by WithParent; the DbContext passed at construction is exposed unchanged as Current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

namespace Renvevio.DomainModels
{
    public class EnvironmentBase : IEnvironment
    {
        private readonly IDictionary<string, object> _variables;

        protected IEnvironment Parent { get; private set; }
        protected IDictionary<string, object> Variables => _variables;

        protected EnvironmentBase(DbContext dbContext)
        {
            Current = dbContext;
            // OrdinalIgnoreCase makes "Name" and "name" the same key, so SetValue overwrites
            // regardless of case and placeholders match regardless of case.
            _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }
        public DbContext Current { get; }

        public async Task<string> EvaluateAsync(string expression, string notfoundvalue = null)
        {
            int head = expression.IndexOf('{');
            if (head < 0)
            {
                return expression;
            }
            int tail = 0;

            var builder = new StringBuilder();
            while (head >= 0)
            {
                // Copies the literal text between the previous closing brace and this opening
                // brace.
                builder.Append(expression.AsSpan(tail, head - tail));

                int end = expression.IndexOf('}', head);
                // A missing closing brace (end is -1) and an empty pair "{}" both fail this test,
                // so the rest of the input is copied verbatim.
                if (end > head + 1)
                {
                    string name = expression.Substring(head + 1, end - head - 1);
                    // When the lookup gives null, notfoundvalue is used, and if that is null or
                    // empty the placeholder vanishes: "a{x}b" gives "a1b" when x is "1" and "ab"
                    // when x is unknown.
                    var str = await GetValueAsync(name) ?? notfoundvalue;
                    if (!string.IsNullOrEmpty(str))
                    {
                        builder.Append(str);
                    }
                    tail = end + 1;
                }
                else
                {
                    builder.Append(expression.AsSpan(head));
                    break;
                }
                head = expression.IndexOf('{', tail);
                if (head < 0)
                {
                    // Appends the trailing literal text after the last placeholder.
                    builder.Append(expression.AsSpan(tail));
                }
            }

            return builder.ToString();
        }

        public virtual Task<string> GetValueAsync(string name)
        {
            string result = null;
            // A stored null counts as not found, so EvaluateAsync falls back to notfoundvalue;
            // non-string values are rendered with ToString.
            if (_variables.TryGetValue(name, out object raw) && raw != null)
            {
                result = raw is string s ? s : raw.ToString();
            }
            return Task.FromResult(result);
        }

        public virtual void SetValue(string name, object value)
        {
            _variables[name] = value;
        }

        public IEnvironment WithParent(IEnvironment parent)
        {
            // Returns the parent it was given, not this environment.
            return Parent = parent;
        }

        public virtual void Reset()
        {
            if (_variables.Any())
            {
                _variables.Clear();
            }
            if (Parent != null)
            {
                Parent = null;
            }
        }
    }
}
