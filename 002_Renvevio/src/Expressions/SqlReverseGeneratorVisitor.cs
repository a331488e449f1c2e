using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.EntityFrameworkCore.Storage;
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;

namespace Renvevio.Expressions
{
    /// <summary>
    /// Collects the text a generator writes, for turning a tree back into readable text rather than
    /// into a command: parameters are not taken.
    /// </summary>
    public class ScriptWriter : IRelationalCommandBuilder
    {
        private readonly StringBuilder _text = new StringBuilder(256);

        public void Reset() => _text.Clear();

        public void WriteTo(TextWriter writer) => writer.Write(_text.ToString());

        public IRelationalCommandBuilder Append(object value)
        {
            _text.Append(value);
            return this;
        }

        public IRelationalCommandBuilder AppendLine()
        {
            _text.AppendLine();
            return this;
        }

        public IRelationalCommandBuilder IncrementIndent() => this;

        public IRelationalCommandBuilder DecrementIndent() => this;

        public int CommandTextLength => _text.Length;

        public IReadOnlyList<IRelationalParameter> Parameters => Array.Empty<IRelationalParameter>();

        public IRelationalCommandBuilder AddParameter(IRelationalParameter parameter)
            => throw new NotSupportedException("A script takes no parameters.");

        public IRelationalTypeMappingSource TypeMappingSource => null;

        public IRelationalCommand Build()
            => throw new NotSupportedException("A script is read with WriteTo.");

        public override string ToString() => _text.ToString();
    }

    /// <summary>
    /// Writes a tree back as text into a ScriptWriter; statements end with a semicolon unless their
    /// type is listed in StatementsThatCannotHaveSemiColon. Identifiers are written as parsed.
    /// </summary>
    public abstract class SqlReverseGeneratorVisitor : ExpressionSqlGenerator
    {
        protected ScriptWriter _scriptWriter
        {
            get => CommandBuilder as ScriptWriter;
            set => CommandBuilder = value;
        }

        protected abstract HashSet<Type> StatementsThatCannotHaveSemiColon { get; }

        protected override ISqlGenerationHelper GenerationHelper => null;

        /// <summary>
        /// A place in the written text that later lines of the same construct line up with. The
        /// script is written without line breaks inside a construct, so a point only records where
        /// it was marked.
        /// </summary>
        protected sealed class AlignmentPoint
        {
            public int Offset { get; internal set; } = -1;
        }

        private readonly Stack<AlignmentPoint> _alignmentPoints = new Stack<AlignmentPoint>();

        protected void MarkAndPushAlignmentPoint(AlignmentPoint point)
        {
            point.Offset = CommandBuilder?.CommandTextLength ?? 0;
            _alignmentPoints.Push(point);
        }

        protected void PopAlignmentPoint()
        {
            _alignmentPoints.Pop();
        }

        public override void ExplicitVisit(StatementList node)
        {
            var first = true;
            foreach (var statement in node.Statements)
            {
                if (!first)
                {
                    NewLine();
                }
                first = false;
                GenerateFragmentIfNotNull(statement);
                if (statement != null && !StatementsThatCannotHaveSemiColon.Contains(statement.GetType()))
                {
                    GenerateSemiColonWhenNecessary(statement);
                }
            }
        }
    }
}
