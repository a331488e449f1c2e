using System;
using System.Collections.Generic;
using System.Linq;
using Zennemex.Renvevio.Sql;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Services;

namespace Renvevio.Postgre.Infrastructure
{
    /// <summary>
    /// The functions a formula may call, keyed by their SqlFunctionType id
    /// (the blocks below 5000; formulas are written in T-SQL, whatever the database, and DbName is what PostgreSQL calls). The product's own functions
    /// (5000 upward) live in the database and are not listed here.
    /// </summary>
    public class PostgreDbFunctionMapping : IDbFunctionMapping
    {
        private static readonly IReadOnlyDictionary<SqlFunctionType, string> s_names = new Dictionary<SqlFunctionType, string>
        {
            [SqlFunctionType.Atan2] = "ATN2",
            [SqlFunctionType.ConcatWs] = "CONCAT_WS",
            [SqlFunctionType.Boolif] = "IIF",
        };

        /// <summary>
        /// PostgreSQL's names for the functions it knows under another name, with the same arguments.
        /// </summary>
        private static readonly IReadOnlyDictionary<SqlFunctionType, string> s_dbNames = new Dictionary<SqlFunctionType, string>
        {
            [SqlFunctionType.Isnull] = "COALESCE",
            [SqlFunctionType.Len] = "LENGTH",
            [SqlFunctionType.Getdate] = "NOW",
            [SqlFunctionType.Sysdatetime] = "NOW",
            [SqlFunctionType.Ceiling] = "CEIL",
            [SqlFunctionType.Char] = "CHR",
            [SqlFunctionType.Stdev] = "STDDEV_SAMP",
            [SqlFunctionType.Stdevp] = "STDDEV_POP",
            [SqlFunctionType.Var] = "VAR_SAMP",
            [SqlFunctionType.Varp] = "VAR_POP",
        };

        private readonly IReadOnlyDictionary<int, DbFunctionObject> _functions;

        public PostgreDbFunctionMapping()
        {
            _functions = Enum.GetValues(typeof(SqlFunctionType)).Cast<SqlFunctionType>()
                .Where(e => (int)e < 5000)
                .Select(e =>
                {
                    var name = s_names.TryGetValue(e, out var n) ? n : e.ToString().ToUpperInvariant();
                    return new DbFunctionObject { Id = (int)e, Name = name, DbName = s_dbNames.TryGetValue(e, out var db) ? db : name, AliasName = SqlTextRegexTranslator.ChineseFunctionNames.TryGetValue(e, out var alias) ? alias : name };
                })
                .ToDictionary(e => e.Id);
        }

        /// <summary>
        /// The id of the function of that name or alias, or 0 when there is none.
        /// </summary>
        public int Match(string name, StringComparison comparison)
        {
            return _functions.Values.FirstOrDefault(e => string.Equals(e.Name, name, comparison) || string.Equals(e.AliasName, name, comparison))?.Id ?? 0;
        }

        public DbFunctionObject GetFunction(int id)
        {
            return _functions.TryGetValue(id, out var function) ? function : null;
        }
    }
}
