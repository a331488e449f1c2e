/*
 * Walks a syntax tree and asks the registered fragment resolvers to resolve system variables,
 * column references and table references, then returns the fragments that could not be resolved.
 * For each such node, the first resolver in constructor order whose Accept returns true is used. A
 * node counts as a failure when no resolver accepts it or Resolve returns false. Resolve stores
 * the context and a collecting delegate in fields, so one instance should not resolve two trees at
 * the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Misc;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Visitor;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    /// <summary>
    /// 執行類型判斷與格式化
    /// </summary>
    public class ExpressionTreeResolver : SqlBaseFragmentVisitor, IExpressionTreeResolver
    {
        private readonly List<IExpressionFragmentResolver> _resolvers;
        private Action<SqlFragment> _postAction;
        private ExpressionContext _context;

        public ExpressionTreeResolver(IEnumerable<IExpressionFragmentResolver> resolvers)
        {
            _resolvers = new List<IExpressionFragmentResolver>(resolvers);
        }

        public override void ExplicitVisit(SystemVariable node)
        {
            // A variable whose Id is already known needs no resolving and is never reported.
            if (node.Id != SystemVariableType.None)
            {
                return;
            }

            var result = _resolvers.FirstOrDefault(e => e.Accept(node));

            if (result == null || result.Resolve(node, _context) == false)
            {
                _postAction?.Invoke(node);
            }
        }
        public override void ExplicitVisit(ColumnReferenceExpression node)
        {
            var result = _resolvers.FirstOrDefault(e => e.Accept(node));
            // Column and table references are not walked into after resolving, so nothing beneath
            // them is checked.
            if (result == null || result.Resolve(node, _context) == false)
            {
                _postAction?.Invoke(node);
            }
        }
        public override void ExplicitVisit(FunctionCall node)
        {
            // 跳過判斷
            var result = _resolvers.FirstOrDefault(e => e.Accept(node));
            // The resolver's answer is ignored here, so a function call is never reported; its
            // arguments are walked afterwards.
            result?.Resolve(node, _context);

            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(TableReferenceExpression node)
        {
            var result = _resolvers.FirstOrDefault(e => e.Accept(node));

            if (result == null || result.Resolve(node, _context) == false)
            {
                _postAction?.Invoke(node);
            }
        }

        public IList<SqlFragment> Resolve([NotNull] ExpressionContext context)
        {
            // AstNode must be set, and the context stays held in a field after the call returns.
            Check.NotNull(context.AstNode, nameof(ExpressionContext.AstNode));

            _context = context;
            var failures = new List<SqlFragment>();
            _postAction = node =>
            {
                failures.Add(node);
            };

            this.Visit(context.AstNode);
            _postAction = null;

            return failures;
        }

    }
}
