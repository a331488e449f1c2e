/*
 * Parses SQL text into a SqlFragment by running an ANTLR lexer and parser over the string,
 * starting at a grammar rule chosen by a selector, then converting the parse tree with
 * SqlParserTreeVisitor. Both overloads try fast SLL prediction with a bail strategy first. On
 * ParseCanceledException they rewind the token stream and parser and parse again in full LL mode
 * with default error recovery. Any other exception is logged as a warning when a logger is given,
 * and the default value is returned. The int overload maps a rule number to a selector, and for
 * search conditions it starts directly in LL mode.
 */
using System;
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    public class SqlAbstractSyntaxParser : ISqlAbstractSyntaxParser
    {
        /// <summary>
        /// The selector names the start rule, for example p =&gt; p.expression(). It may run twice
        /// on the same parser, once per prediction mode.
        /// </summary>
        public SqlFragment Parse(string s, Func<SqlParser, IParseTree> selector, ILogger logger)
        {
            try
            {
                var inputStream = new AntlrInputStream(s);
                var lexer = new SqlLexer(inputStream);
                var tokenStream = new CommonTokenStream(lexer);
                var parser = new SqlParser(tokenStream);
                IParseTree parseTree = null;

                // SLL is faster but can fail on input that full LL accepts. BailErrorStrategy
                // turns the first syntax error into ParseCanceledException, which triggers the LL
                // retry below.
                parser.Interpreter.PredictionMode = PredictionMode.Sll;
                parser.ErrorHandler = new BailErrorStrategy();
                try
                {
                    parseTree = selector(parser);
                }
                catch (ParseCanceledException ex)
                {
                    if (logger != null)
                    {
                        logger.LogInformation(ex, $"Antlr4 stage 1 parse failed in SLL mode, use LL mode instead now, input={s}");
                    }

                    // Reset input stream back to its original state
                    tokenStream.Reset();
                    // Rewinding both the token stream and the parser makes the second attempt
                    // start at the first token instead of where SLL stopped.
                    parser.Reset();
                    parser.Interpreter.PredictionMode = PredictionMode.Ll;
                    // DefaultErrorStrategy reports errors and recovers instead of throwing, so
                    // this second attempt can still return a tree.
                    parser.ErrorHandler = new DefaultErrorStrategy();
                    parseTree = selector(parser);
                }

                if (parseTree == null)
                {
                    return null;
                }
                return new SqlParserTreeVisitor().Visit(parseTree);
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogWarning(ex, $"Expression=[{s}] parse failed");
                }
            }

            // Reached only after a caught exception, which the warning above has already logged.
            return default;
        }

        /// <summary>
        /// The cast accepts any int, so a value outside the listed rules throws
        /// ArgumentOutOfRangeException before the try, and that exception reaches the caller
        /// unlogged.
        /// </summary>
        public SqlFragment Parse(string s, int parseRule, ILogger logger)
        {
            Func<SqlParser, IParseTree> selector = null;
            Action<SqlParser> sller = null;
            switch ((ParserRuleType)parseRule)
            {
                case ParserRuleType.Expression:
                    selector = (SqlParser p) => p.expression();
                    break;
                case ParserRuleType.SelectList:
                    selector = (SqlParser p) => p.select_list_elem();
                    break;
                case ParserRuleType.SearchCondition:
                    selector = (SqlParser p) => p.search_condition();
                    // Search conditions are set up directly in LL mode with default recovery, so
                    // they skip the SLL attempt.
                    sller = (p) => 
                    { 
                        // For LL
                        p.Interpreter.PredictionMode = PredictionMode.Ll;
                        p.ErrorHandler = new DefaultErrorStrategy();
                    };
                    break;
                case ParserRuleType.SelectStatement:
                    selector = (SqlParser p) => p.select_statement();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(parseRule), parseRule, null);
            }

            try
            {
                var inputStream = new AntlrInputStream(s);
                var lexer = new SqlLexer(inputStream);
                var tokenStream = new CommonTokenStream(lexer);
                var parser = new SqlParser(tokenStream);
                IParseTree parseTree = null;

                // Every other rule gets the SLL and bail setup, which makes the catch below the LL
                // fallback for them.
                if (sller == null)
                {
                    sller = (p) => 
                    { 
                        // For SLL
                        p.Interpreter.PredictionMode = PredictionMode.Sll;
                        p.ErrorHandler = new BailErrorStrategy();
                    };
                }
                try
                {
                    // The mode and error strategy must be set before the selector starts parsing,
                    // because prediction reads them during the rule call.
                    sller(parser);
                    parseTree = selector(parser);
                }
                catch (ParseCanceledException ex)
                {
                    if (logger != null)
                    {
                        logger.LogInformation(ex, $"Antlr4 stage 1 parse failed in SLL mode, use LL mode instead now, input={s}");
                    }

                    // Reset input stream back to its original state
                    tokenStream.Reset();
                    parser.Reset();
                    parser.Interpreter.PredictionMode = PredictionMode.Ll;
                    parser.ErrorHandler = new DefaultErrorStrategy();
                    parseTree = selector(parser);
                }

                if (parseTree == null)
                {
                    return null;
                }
                return new SqlParserTreeVisitor().Visit(parseTree);
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogWarning(ex, $"Expression=[{s}] parse failed");
                }
            }

            return default;
        }
    }
}
