/*
 * Finds data field, system variable and function references in SQL text as regex matches, then
 * decodes each match. A match yields table and field names, a function type and name, or a system
 * variable value. That value is resolved with the user context and the supplied int, date or
 * string type mappings.
 */
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Renvevio.Interfaces
{
    public interface ISqlTextTranslator
    {
        IEnumerable<Match> AnalyseDataField(string input);
        IEnumerable<Match> AnalyseSystemVariable(string input);
        IEnumerable<Match> AnalyseFunction(string input);
        void AnalyseKeyword(string input, StringBuilder builder);
        (string tableName, string fieldName) GetDataFieldMatchInfo(Match match);
        (int functionType, string functionName) GetFunctionMatchInfo(Match match);
        (object value, RelationalTypeMapping mapping) GetSystemVariableInfo(Match match, IUserContextAccessor accessor, RelationalTypeMapping intMapping, RelationalTypeMapping dateMapping, RelationalTypeMapping stringMapping);
    }
}
