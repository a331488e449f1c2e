using System;
using System.Collections.Generic;
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;

namespace Renvevio.Tests.Sql
{
    /// <summary>
    /// Drives SqlLexer, SqlParser and SqlParserTreeVisitor the way Renvevio's
    /// SqlAbstractSyntaxParser.Parse(text, parseRule) does: an SLL pass that bails on the first
    /// error, then an LL pass with error recovery (search conditions go straight to LL), then the
    /// tree visitor; any exception gives a null fragment. It also keeps what the wrapper does not
    /// hand back: the syntax errors of the last pass (which the wrapper leaves to ANTLR's console
    /// listener) and the exception it would log.
    /// </summary>
    internal sealed class SqlText
    {
        public SqlFragment Fragment { get; private set; }

        public List<string> SyntaxErrors { get; } = new List<string>();

        public Exception Failure { get; private set; }

        public static SqlText Expression(string s) => Parse(s, p => p.expression());

        public static SqlText SearchCondition(string s) => Parse(s, p => p.search_condition(), llOnly: true);

        public static SqlText SelectStatement(string s) => Parse(s, p => p.select_statement());

        private static SqlText Parse(string s, Func<SqlParser, IParseTree> selector, bool llOnly = false)
        {
            var result = new SqlText();
            try
            {
                var lexer = new SqlLexer(new AntlrInputStream(s));
                var tokenStream = new CommonTokenStream(lexer);
                var parser = new SqlParser(tokenStream);
                parser.RemoveErrorListeners();
                parser.AddErrorListener(new Recorder(result.SyntaxErrors));

                IParseTree tree;
                if (llOnly)
                {
                    parser.Interpreter.PredictionMode = PredictionMode.Ll;
                    parser.ErrorHandler = new DefaultErrorStrategy();
                }
                else
                {
                    parser.Interpreter.PredictionMode = PredictionMode.Sll;
                    parser.ErrorHandler = new BailErrorStrategy();
                }

                try
                {
                    tree = selector(parser);
                }
                catch (ParseCanceledException)
                {
                    result.SyntaxErrors.Clear();
                    tokenStream.Reset();
                    parser.Reset();
                    parser.Interpreter.PredictionMode = PredictionMode.Ll;
                    parser.ErrorHandler = new DefaultErrorStrategy();
                    tree = selector(parser);
                }

                result.Fragment = tree == null ? null : new SqlParserTreeVisitor().Visit(tree);
            }
            catch (Exception ex)
            {
                result.Failure = ex;
                result.Fragment = null;
            }

            return result;
        }

        private sealed class Recorder : IAntlrErrorListener<IToken>
        {
            private readonly List<string> _errors;

            public Recorder(List<string> errors) => _errors = errors;

            public void SyntaxError(IRecognizer recognizer, IToken offendingSymbol, int line, int charPositionInLine,
                string msg, RecognitionException e)
            {
                _errors.Add($"{line}:{charPositionInLine} {msg}");
            }
        }
    }
}
