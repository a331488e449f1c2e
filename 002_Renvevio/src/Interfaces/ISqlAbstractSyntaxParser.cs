/*
 * Parses SQL text into an AST fragment, picking the grammar entry by a selector over the ANTLR
 * parser or by a rule index.
 */
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Antlr4.Runtime.Tree;
using Microsoft.Extensions.Logging;
using System;

namespace Renvevio.Interfaces
{
    public interface ISqlAbstractSyntaxParser
    {
        SqlFragment Parse(string s, Func<SqlParser, IParseTree> selector, ILogger logger = null);
        SqlFragment Parse(string s, int parseRule, ILogger logger = null);
    }
}
