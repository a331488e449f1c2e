/*
 * Walks a SQL syntax tree in one of several modes to collect fragments from it: nodes matching a
 * caller's predicate, column or table references for binding, or the column references a
 * calculation uses outside aggregate functions. Extract and ExtractFragment set the mode and the
 * delegates, run Visit, then restore the earlier mode and clear the delegates. Each visit override
 * therefore reads that shared state only during one of those calls. In each override the mode also
 * decides whether the walk continues into the node's children. HasAggregateFunction and the scope
 * helpers all rely on one static set of aggregate function types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Visitor;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    /// <summary>
    /// 表達式驗證與擷取檢查 Sql 語法樹中的相關訊息
    /// </summary>
    public class ExpressionTreeCorrector : SqlBaseFragmentVisitor, IExpressionTreeCorrector
    {
        /// <summary>
        /// Outside a call to Extract or ExtractFragment this stays None, and in that mode the
        /// overridden node kinds collect nothing.
        /// </summary>
        private VisitorMode _mode;
        private Func<SqlFragment, bool> _predicate;
        private Action<SqlFragment> _visitAction;
        private Action<SqlFragment> _removeAction;
        private Action<SqlFragment> _visitAggregate;
        /// <summary>
        /// Holds the function calls that enclose the current node during a DependProperty walk; it
        /// is null in every other mode.
        /// </summary>
        private Stack<SqlFragment> _functionStack;
        private readonly List<IExpressionFragmentResolver> _resolvers = new List<IExpressionFragmentResolver>();

        public ExpressionTreeCorrector(IEnumerable<IExpressionFragmentResolver> resolvers)
        {
            this._mode = VisitorMode.None;
            _resolvers.AddRange(resolvers);
        }

        /// <summary>
        /// 收集系統變數
        /// </summary>
        /// <param name="node"></param>
        public override void ExplicitVisit(SystemVariable node)
        {
            // Only Extract tests the predicate here. The binding modes, the dependency mode and
            // None stop at this node without walking into it.
            switch (_mode)
            {
                case VisitorMode.Extract:
                    {
                        if (_predicate?.Invoke(node) == true)
                        {
                            _visitAction?.Invoke(node);
                        }

                        base.ExplicitVisit(node);
                        break;
                    }
                case VisitorMode.None:
                case VisitorMode.DependProperty:
                case VisitorMode.BindITable:
                case VisitorMode.BindIProperty:
                    break;
                default:
                    base.ExplicitVisit(node);
                    break;
            }

        }


        public override void ExplicitVisit(ColumnReferenceExpression node)
        {
            switch (_mode)
            {
                case VisitorMode.DependProperty:
                    // A column with a positive id is collected only when no call on the function
                    // stack is an aggregate. Inside an aggregate it is recorded for removal and
                    // its children are skipped, and ids of 0 are ignored. For SUM(Price) + Qty,
                    // Qty is collected and Price is marked for removal.
                    if (node.ColumnId > 0 && _functionStack != null && OutOfAggregateFunctionScope(_functionStack))
                    {
                        _visitAction?.Invoke(node);
                    }
                    else if (node.ColumnId > 0 && _functionStack != null)
                    {
                        _removeAction?.Invoke(node);
                        return;
                    }
                    // In this mode the walk never goes below a column reference.
                    break;
                case VisitorMode.BindIProperty:
                    {
                        // Binding mode collects every column reference, whatever its id, and then
                        // walks into it.
                        _visitAction?.Invoke(node);
                        base.ExplicitVisit(node);
                        break;
                    }
                case VisitorMode.Extract:
                    {
                        if (_predicate?.Invoke(node) == true)
                        {
                            _visitAction?.Invoke(node);
                        }

                        base.ExplicitVisit(node);
                        break;
                    }
                case VisitorMode.None:
                case VisitorMode.BindITable:
                    break;
                default:
                    base.ExplicitVisit(node);
                    break;
            }

        }

        public override void ExplicitVisit(TableReferenceExpression node)
        {
            switch (_mode)
            {
                case VisitorMode.BindITable:
                    {
                        // Table binding collects every table reference; the column-binding and
                        // dependency modes ignore tables entirely.
                        _visitAction?.Invoke(node);
                        base.ExplicitVisit(node);
                        break;
                    }
                case VisitorMode.Extract:
                    {
                        if (_predicate?.Invoke(node) == true)
                        {
                            _visitAction?.Invoke(node);
                        }

                        base.ExplicitVisit(node);
                        break;
                    }
                case VisitorMode.None:
                case VisitorMode.DependProperty:
                case VisitorMode.BindIProperty:
                    break;
                default:
                    base.ExplicitVisit(node);
                    break;
            }
        }

        public override void ExplicitVisit(FunctionCall node)
        {
            switch (_mode)
            {
                case VisitorMode.DependProperty:
                    {
                        // Each aggregate call adds one to the count that ExtractFragment returns,
                        // so SUM(a) + COUNT(b) gives 2. The call is pushed before its arguments
                        // are walked and popped afterwards, so a nested column sees every call
                        // around it: x in ROUND(AVG(x)) sees both calls and counts as inside an
                        // aggregate.
                        if (InAggregateFunctionScope(node))
                        {
                            _visitAggregate?.Invoke(node);
                        }

                        _functionStack?.Push(node);
                        base.ExplicitVisit(node);
                        _functionStack?.Pop();
                        break;
                    }
                case VisitorMode.BindIProperty:
                case VisitorMode.BindITable:
                    base.ExplicitVisit(node);
                    break;
                case VisitorMode.Extract:
                    {
                        if (_predicate?.Invoke(node) == true)
                        {
                            _visitAction?.Invoke(node);
                        }

                        base.ExplicitVisit(node);
                        break;
                    }
                // None stops at function calls, so references in their arguments are never
                // reached.
                case VisitorMode.None:
                    break;
                default:
                    base.ExplicitVisit(node);
                    break;
            }
        }

        public override void ExplicitVisit(BooleanComparisonExpression node)
        {
            switch (_mode)
            {
                // Comparisons are walked in every mode, and only Extract tests them against the
                // predicate.
                case VisitorMode.Extract:
                    {
                        if (_predicate?.Invoke(node) == true)
                        {
                            _visitAction?.Invoke(node);
                        }

                        base.ExplicitVisit(node);
                        break;
                    }
                default:
                    base.ExplicitVisit(node);
                    break;
            }
        }


        /// <summary>
        /// 分析並取出語法樹中符合條件的語法
        /// </summary>
        /// <param name="tree"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        public int ExtractFragment(SqlFragment tree, VisitorMode mode, out List<SqlFragment> list)
        {
            // The previous mode is put back after the walk. Only DependProperty changes the
            // returned count, so every other mode returns 0. Passing Extract here leaves no
            // predicate set, so nothing is collected.
            var oldMode = this._mode;
            var fragments = new List<SqlFragment>();
            List<SqlFragment> removeFragments = null;
            var result = 0;
            this._visitAction = f => { fragments.Add(f); };

            if (mode == VisitorMode.DependProperty)
            {
                removeFragments = new List<SqlFragment>();
                this._functionStack = new Stack<SqlFragment>();
                this._visitAggregate = (SqlFragment fragment) =>
                {
                    result++;
                };

                this._removeAction = f => { removeFragments.Add(f); };
            }

            this._mode = mode;
            this.Visit(tree);
            this._mode = oldMode;
            this._visitAction = null;
            this._functionStack = null;
            this._visitAggregate = null;
            this._removeAction = null;

            if (mode == VisitorMode.DependProperty)
            {
                // Collected columns that also appear inside an aggregate are dropped, matched on
                // This, TableId and ColumnId. For Price + SUM(Price), no Price reference remains
                // in the list.
                ExcludeColumnExpression(fragments, removeFragments);
            }

            list = fragments;
            return result;
        }


        /// <summary>
        /// 分析並取出語法樹中符合條件的語法
        /// </summary>
        /// <param name="tree"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public IList<SqlFragment> Extract(SqlFragment tree, Func<SqlFragment, bool> predicate)
        {
            var fragments = new List<SqlFragment>();
            // A null tree returns an empty list without visiting anything.
            if (tree == null)
            {
                return fragments;
            }

            var oldMode = this._mode;

            this._visitAction = f => { fragments.Add(f); };
            this._predicate = predicate;
            this._mode = VisitorMode.Extract;
            this.Visit(tree);
            this._mode = oldMode;
            this._visitAction = null;
            this._predicate = null;

            return fragments;
        }

        /// <summary>
        /// 偵測是否存在聚合運算函數
        /// </summary>
        /// <param name="tree"></param>
        /// <returns></returns>
        public bool HasAggregateFunction(SqlFragment tree)
        {
            // FunctionId is cast to SqlFunctionType and looked up in the aggregate set; the whole
            // tree is walked in Extract mode even though only whether anything matched is used.
            Func<SqlFragment, bool> predicate = e => e is FunctionCall f &&
                        AggregateFunctions.Contains((SqlFunctionType)f.FunctionId);

            var fragments = this.Extract(tree, predicate);

            return fragments.Any();
        }

        /// <summary>
        /// 取得聚合運算函數
        /// </summary>
        /// <returns></returns>
        public IReadOnlyCollection<SqlFunctionType> AggregateFunction()
        {
            // Returns the shared static set itself, exposed as a read-only collection.
            return AggregateFunctions;
        }

        /// <summary>
        /// 是否在聚合函數的範圍中使用
        /// </summary>
        /// <param name="stack"></param>
        /// <returns></returns>
        private static bool OutOfAggregateFunctionScope(Stack<SqlFragment> stack)
        {
            // True when no call on the stack is an aggregate, which includes an empty stack.
            return stack.All(fragment => !(fragment is FunctionCall f && AggregateFunctions.Contains((SqlFunctionType)f.FunctionId)));
        }

        /// <summary>
        /// 是否在聚合函數的範圍中使用
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private static bool InAggregateFunctionScope(FunctionCall node)
        {
            // Checks only the given call, not the calls that enclose it.
            return AggregateFunctions.Contains((SqlFunctionType)node.FunctionId);
        }

        /// <summary>
        /// 取出不符合範圍的語法節點
        /// </summary>
        /// <param name="source">語法節點來源</param>
        /// <param name="exclude">排除節點</param>
        private static void ExcludeColumnExpression(List<SqlFragment> source, IList<SqlFragment> exclude)
        {
            ColumnReferenceExpression columnReferenceExpr = null;
            // Matches by value rather than by node identity, and reads the reference that the loop
            // below captures.
            Predicate<SqlFragment> predicate = e => e is ColumnReferenceExpression cre
                               && columnReferenceExpr?.This == cre.This
                               && columnReferenceExpr?.TableId == cre.TableId
                               && columnReferenceExpr?.ColumnId == cre.ColumnId;

            foreach (var item in exclude)
            {
                if (item is ColumnReferenceExpression cre)
                {
                    columnReferenceExpr = cre;
                    var index = source.FindIndex(0, predicate);
                    // Each hit is removed and the search resumes at the same index, because
                    // RemoveAt shifts later items down, so every equal reference goes. Items in
                    // exclude that are not column references are skipped.
                    while (index > -1)
                    {
                        source.RemoveAt(index);
                        index = source.FindIndex(index, predicate);
                    }
                }
            }

        }

        /// <summary>
        /// Membership in this set decides what counts as an aggregate for HasAggregateFunction, for
        /// the count that ExtractFragment returns and for excluding columns in DependProperty mode.
        /// </summary>
        private static readonly HashSet<SqlFunctionType> AggregateFunctions = new HashSet<SqlFunctionType>()
        {
            SqlFunctionType.Avg,
            SqlFunctionType.Binding_Check,
            SqlFunctionType.Count,
            SqlFunctionType.Grouping,
            SqlFunctionType.Grouping_ID,
            SqlFunctionType.Max,
            SqlFunctionType.Min,
            SqlFunctionType.Sum,
            SqlFunctionType.Binary_Checksum,
            SqlFunctionType.Checksum_Agg,
            SqlFunctionType.Count,
            SqlFunctionType.Stdev,
            SqlFunctionType.Stdevp,
            SqlFunctionType.Var,
            SqlFunctionType.Varp,
            SqlFunctionType.First_Value,
            SqlFunctionType.Last_Value
        };
    }

}
