/*
 * Turns a parsed SQL fragment tree back into the report formula text a user edits. It walks the
 * tree with the base reverse generator and overrides the nodes that have localized tokens.
 * Translate resets the inherited script writer, visits the tree and flushes the writer into a
 * StringWriter backed by one reused StringBuilder, so each call returns only the latest text.
 * Table and column references are written by name when their ids match an entry in DataSheets, and
 * function calls take their alias from the provider's function mapping. Any node these overrides
 * don't recognize goes to the base visitor. Calls on one instance must not overlap, because they
 * share the buffer and sheet list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Visitor;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    public class ExpressionTreeReverseTranslator : SqlReverseGeneratorVisitor, IExpressionTreeReverseTranslator
    {
        /// <summary>
        /// Marks the current report; the table and column overrides also write this same text
        /// followed by a dot as a literal.
        /// </summary>
        private const string ThisTable = "本报表";
        /// <summary>
        /// Prefix for system variables; the SystemVariable override writes it directly before a
        /// dot-led name.
        /// </summary>
        private const string SystemEnv = "系统变量";
        private readonly IDbContextProvider _contextProvider;
        private readonly StringBuilder _builder;
        /// <summary>
        /// Wraps _builder, so flushing the script writer into this writer fills the buffer that
        /// Translate returns.
        /// </summary>
        private readonly StringWriter _stringWriter;
        /// <summary>
        /// Null until DataSheets is first assigned; lookups use ?. so a null list makes every table
        /// and column reference fall back to the base output.
        /// </summary>
        private List<DataSheetEntity> _dataSheets;

        /// <summary>
        /// Localized words written in place of SQL keywords and operators. Each override looks up
        /// only a token it has just compared against, and each such token is present here, so the
        /// out value it receives is never null.
        /// </summary>
        static readonly IDictionary<Zennemex.Renvevio.Sql.SqlTokenType, string> TokenMapping =
            new Dictionary<Zennemex.Renvevio.Sql.SqlTokenType, string>
            {
                [Zennemex.Renvevio.Sql.SqlTokenType.This] = "this",
                [Zennemex.Renvevio.Sql.SqlTokenType.ThisTable] = ThisTable,
                [Zennemex.Renvevio.Sql.SqlTokenType.SystemVariable] = SystemEnv,
                [Zennemex.Renvevio.Sql.SqlTokenType.BooleanAndExpression] = "并且",
                [Zennemex.Renvevio.Sql.SqlTokenType.Ascending] = "升序",
                [Zennemex.Renvevio.Sql.SqlTokenType.Between] = "介于",
                [Zennemex.Renvevio.Sql.SqlTokenType.Descending] = "降序",
                [Zennemex.Renvevio.Sql.SqlTokenType.InPredicate] = "属于此集合",
                [Zennemex.Renvevio.Sql.SqlTokenType.LikePredicate] = "形如",
                [Zennemex.Renvevio.Sql.SqlTokenType.BooleanNotExpression] = "不满足",
                [Zennemex.Renvevio.Sql.SqlTokenType.NotInPredicate] = "不属于集合",
                [Zennemex.Renvevio.Sql.SqlTokenType.BooleanIsNotNullExpression] = "有值",
                [Zennemex.Renvevio.Sql.SqlTokenType.BooleanIsNullExpression] = "无值",
                [Zennemex.Renvevio.Sql.SqlTokenType.BooleanOrExpression] = "或者",
                [Zennemex.Renvevio.Sql.SqlTokenType.Pi] = "圆周率",
                [Zennemex.Renvevio.Sql.SqlTokenType.Avg] = "平均",
                [Zennemex.Renvevio.Sql.SqlTokenType.Count] = "计数",
                [Zennemex.Renvevio.Sql.SqlTokenType.CountBig] = "计数排除重复",
                [Zennemex.Renvevio.Sql.SqlTokenType.Max] = "最大值",
                [Zennemex.Renvevio.Sql.SqlTokenType.Min] = "最小值",
                [Zennemex.Renvevio.Sql.SqlTokenType.Sum] = "合计",
                [Zennemex.Renvevio.Sql.SqlTokenType.NoneConvert] = "数值转字符",
                [Zennemex.Renvevio.Sql.SqlTokenType.Convert] = "日期转字符",
                [Zennemex.Renvevio.Sql.SqlTokenType.ConvertToDateTime] = "字符转日期型"
            };

        /// <summary>
        /// The buffer starts at 1024 characters and grows as needed; the provider is used only for
        /// the function alias lookup.
        /// </summary>
        public ExpressionTreeReverseTranslator(IDbContextProvider provider)
        {
            _contextProvider = provider;
            _builder = new StringBuilder(1024);
            _stringWriter = new StringWriter(_builder);
        }

        public IList<DataSheetEntity> DataSheets
        {
            get { return _dataSheets; }
            // Holds its own list instead of the caller's: the list is created once with capacity
            // 10, cleared, then filled by copying. Assigning null or an empty collection leaves an
            // empty list, so the getter returns null only before the first assignment.
            set
            {
                if (_dataSheets == null)
                {
                    _dataSheets = new List<DataSheetEntity>(10);
                }

                _dataSheets?.Clear();

                if (value?.Any() != true) return;
                _dataSheets?.AddRange(value);
            }
        }



        /// <summary>
        /// An empty set, created once and returned on every read.
        /// </summary>
        protected override HashSet<Type> StatementsThatCannotHaveSemiColon { get; } = new HashSet<Type>();

        /// <summary>
        /// Fixed text; the CRLF pairs put the keyword on a line of its own.
        /// </summary>
        public string HavingFragment => "\r\nhaving\r\n";

        public string Translate(object expression)
        {
            // Returns an empty string when the argument is not a SqlFragment, because the buffer
            // is cleared first and nothing is visited.
            _builder.Clear();
            if (expression is SqlFragment tree)
            {
                // The inherited writer is created on first use and reset on later calls, so text
                // from an earlier tree never carries over.
                if (_scriptWriter == null)
                {
                    _scriptWriter = new ScriptWriter();
                }
                else
                {
                    _scriptWriter.Reset();
                }

                Visit(tree);
                // Output collected during the visit reaches _builder only through this flush into
                // _stringWriter.
                _scriptWriter.WriteTo(_stringWriter);
            }

            return _builder.ToString();
        }

        public override void ExplicitVisit(SystemVariable node)
        {
            string name = null;
            // Each known id maps to a dot-led suffix. None writes nothing at all, and any other id
            // goes to the base visitor.
            switch (node.Id)
            {
                case SystemVariableType.UserId:
                    name = ".当前用户ID";
                    break;
                case SystemVariableType.UserName:
                    name = ".当前用户姓名";
                    break;
                case SystemVariableType.UserAccountName:
                    name = ".当前用户登录名";
                    break;
                case SystemVariableType.UserRoleName:
                    name = ".当前用户角色";
                    break;
                case SystemVariableType.UserDepartment:
                    name = ".当前用户所在部门";
                    break;
                case SystemVariableType.UserDepartmentCode:
                    name = ".当前用户部门编号";
                    break;
                case SystemVariableType.UserParttimeDepartment:
                    name = ".当前用户兼职部门";
                    break;
                case SystemVariableType.CurrentDate:
                    name = ".当前日期";
                    break;
                case SystemVariableType.CurrentDateTime:
                    name = ".当前日期时间";
                    break;
                case SystemVariableType.UserLoginIp:
                    name = ".当前用户登陆IP";
                    break;
                case SystemVariableType.UserUnit:
                    name = ".当前用户所在单位";
                    break;
                case SystemVariableType.UserUnitCode:
                    name = ".当前用户单位编号";
                    break;
                case SystemVariableType.None:
                    break;
                default:
                    base.ExplicitVisit(node);
                    return;
            }

            // Prefix and suffix are written back to back with no space between them, then one
            // trailing space.
            if (name != null)
            {
                GenerateIdentifierWithoutCheck(SystemEnv);
                GenerateIdentifierWithoutCheck(name);
                GenerateSpace();
            }
        }

        public override void ExplicitVisit(TableReferenceExpression node)
        {
            // A this-table node gets the report prefix even when the lookup below fails, and in
            // that case the base output follows the prefix.
            if (node.This)
            {
                GenerateIdentifierWithoutCheck("本报表.");
            }

            // Matches on id only, and the first sheet whose Id equals TableId wins.
            var table = _dataSheets?.FirstOrDefault(e => e.Id == node.TableId);

            if (table != null)
            {
                // The name is wrapped in square brackets, e.g. a sheet named Orders becomes
                // "[Orders] " with its trailing space.
                GenerateIdentifierWithoutCheck($"[{table.Name}]");
                GenerateSpace();
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(BooleanBinaryExpression node)
        {
            // Only AND and OR are rewritten, in the order first operand, space, word, space,
            // second operand.
            if (node.TokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.BooleanAndExpression ||
                node.TokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.BooleanOrExpression)
            {
                TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.TokenId, out var operand);
                // This push and the pop below must stay paired around both operands, so the
                // alignment stack is balanced again when the node ends.
                MarkAndPushAlignmentPoint(new AlignmentPoint());
                GenerateFragmentIfNotNull(node.FirstExpression);
                GenerateSpace();
                GenerateIdentifierWithoutCheck(operand);
                GenerateSpaceAndFragmentIfNotNull(node.SecondExpression);
                PopAlignmentPoint();
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(BooleanIsNullExpression node)
        {
            // Postfix form: the operand, a space, then the null or not-null word.
            if (node.TokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.BooleanIsNullExpression ||
                node.TokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.BooleanIsNotNullExpression)
            {
                TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.TokenId, out var operand);
                GenerateFragmentIfNotNull(node.Expression);
                GenerateSpace();
                GenerateIdentifierWithoutCheck(operand);
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(BooleanNotExpression node)
        {
            // Prefix form, the reverse of the null check: the word, a space, then the negated
            // expression.
            if (node.TokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.BooleanNotExpression)
            {
                TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.TokenId, out var operand);
                GenerateIdentifierWithoutCheck(operand);
                GenerateSpace();
                GenerateFragmentIfNotNull(node.Expression);
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(BooleanTernaryExpression node)
        {
            // Layout is first operand, optional negation, BETWEEN part, second operand, AND part,
            // third operand. Each part uses the localized word only when its token id matches the
            // mapped token, and the SQL keyword otherwise.
            GenerateFragmentIfNotNull(node.FirstExpression);
            // NotId chooses one of three cases: the mapped negation word, the plain NOT keyword,
            // or no negation when it matches neither.
            if (node.NotId == (int)Zennemex.Renvevio.Sql.SqlTokenType.BooleanNotExpression)
            {
                TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.NotId, out var operate);
                GenerateIdentifierWithoutCheck(operate);
            }
            else if (node.NotId == (int)Zennemex.Renvevio.Sql.SqlTokenType.Not)
            {
                GenerateKeyword(Zennemex.Renvevio.Sql.SqlTokenType.Not);
            }

            // This space is written whether or not a negation was written.
            GenerateSpace();
            if (node.BetweenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.Between)
            {
                TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.BetweenId, out var operate);
                GenerateIdentifierWithoutCheck(operate);
            }
            else
            {
                GenerateKeyword(Zennemex.Renvevio.Sql.SqlTokenType.Between);
            }

            GenerateSpaceAndFragmentIfNotNull(node.SecondExpression);
            GenerateSpace();
            // The separator between the bounds is compared with BooleanAndExpression, the same
            // token the AND/OR override maps, so both use one word.
            if (node.AndId == (int)Zennemex.Renvevio.Sql.SqlTokenType.BooleanAndExpression)
            {
                TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.AndId, out var operate);
                GenerateIdentifierWithoutCheck(operate);
            }
            else
            {
                GenerateKeyword(Zennemex.Renvevio.Sql.SqlTokenType.And);
            }

            GenerateSpaceAndFragmentIfNotNull(node.ThirdExpression);
        }

        public override void ExplicitVisit(CastCall node)
        {
            // Only the NoneConvert token is rewritten, keeping the CAST order of parameter AS type
            // inside the mapped word's parentheses.
            if (node.TokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.NoneConvert)
            {
                TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.TokenId, out var operate);
                GenerateIdentifierWithoutCheck(operate);
                GenerateSymbol(Zennemex.Renvevio.Sql.SqlTokenType.LeftParenthesis);
                GenerateFragmentIfNotNull(node.Parameter);
                GenerateSpaceAndKeyword(Zennemex.Renvevio.Sql.SqlTokenType.As);
                GenerateSpaceAndFragmentIfNotNull(node.DataType);
                GenerateSymbol(Zennemex.Renvevio.Sql.SqlTokenType.RightParenthesis);
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(ColumnReferenceExpression node)
        {
            // As with tables, the report prefix is written before the lookup, so an unresolved
            // this-column gets the prefix plus the base output.
            if (node.This)
            {
                GenerateIdentifierWithoutCheck("本报表.");
            }

            //查找是否存在匹配的字段，存在则按名称输出
            var table = _dataSheets?.FirstOrDefault(e => e.Id == node.TableId);
            // The column must also be found among that sheet's Children by ColumnId; a table match
            // alone is not enough.
            var column = table?.Children.FirstOrDefault(e => e.Id == node.ColumnId);

            // When both are found, the bracketed names are joined by a dot, e.g. sheet Orders and
            // column Total give "[Orders].[Total] ".
            if (table != null && column != null)
            {
                GenerateIdentifierWithoutCheck($"[{table.Name}].");
                GenerateIdentifierWithoutCheck($"[{column.Name}]");
                GenerateSpace();
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(ConvertCall node)
        {
            // Both conversion tokens share one layout that follows the CONVERT argument order:
            // data type, then value, then the optional style.
            if (node.TokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.Convert ||
                node.TokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.ConvertToDateTime)
            {
                TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.TokenId, out var operate);
                GenerateIdentifierWithoutCheck(operate);
                GenerateSymbol(Zennemex.Renvevio.Sql.SqlTokenType.LeftParenthesis);
                GenerateFragmentIfNotNull(node.DataType);
                GenerateSymbol(Zennemex.Renvevio.Sql.SqlTokenType.Comma);
                GenerateSpaceAndFragmentIfNotNull(node.Parameter);
                // The style and its comma are left out when Style is null, so either two or three
                // arguments are written.
                if (node.Style != null)
                {
                    GenerateSymbol(Zennemex.Renvevio.Sql.SqlTokenType.Comma);
                    GenerateSpaceAndFragmentIfNotNull(node.Style);
                }

                GenerateSymbol(Zennemex.Renvevio.Sql.SqlTokenType.RightParenthesis);
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(FunctionCall node)
        {
            // Known functions are written under their alias from the provider's mapping, so the
            // aggregate entries in TokenMapping are not used here.
            var metadata = _contextProvider.DbFunctionMapping.GetFunction(node.FunctionId);
            if (metadata != null)
            {
                GenerateIdentifierWithoutCheck(metadata.AliasName);
                GenerateSymbol(Zennemex.Renvevio.Sql.SqlTokenType.LeftParenthesis);
                // The unique-row filter is skipped for the function whose Id equals the Count
                // token. A space follows the filter only when one was specified and at least one
                // parameter follows.
                if (metadata.Id != (int)Zennemex.Renvevio.Sql.SqlTokenType.Count)
                {
                    GenerateUniqueRowFilter(node.UniqueRowFilter, false);
                    if (node.UniqueRowFilter != UniqueRowFilter.NotSpecified && node.Parameters.Count > 0)
                    {
                        GenerateSpace();
                    }
                }

                GenerateCommaSeparatedList(node.Parameters);
                GenerateSymbol(Zennemex.Renvevio.Sql.SqlTokenType.RightParenthesis);
                // The trailing space separates the call from whatever the parent writes next.
                GenerateSpace();
            }
            else
            {
                base.ExplicitVisit(node);
            }
        }

        public override void ExplicitVisit(InPredicate node)
        {
            // A column reference gets no extra space here, because the resolved form written by
            // the column override already ends with one. Other operands are followed by a space.
            if (node.Expression is ColumnReferenceExpression)
            {
                GenerateFragmentIfNotNull(node.Expression);
            }
            else
            {
                GenerateFragmentIfNotNull(node.Expression);
                GenerateSpace();
            }

            // A NotInPredicate token is written as one mapped word standing for both NOT and IN,
            // so the separate negation and IN steps are skipped.
            if (node.NotTokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.NotInPredicate)
            {
                TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.NotTokenId, out var operate);
                GenerateIdentifierWithoutCheck(operate);
            }
            else
            {
                // Otherwise a negation is written only when NotDefined is set, as the mapped word
                // or NOT, and the IN word or keyword follows.
                if (node.NotDefined)
                {
                    if (node.NotTokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.BooleanNotExpression)
                    {
                        TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.NotTokenId, out var operate);
                        GenerateIdentifierWithoutCheck(operate);
                    }
                    else
                    {
                        GenerateKeyword(Zennemex.Renvevio.Sql.SqlTokenType.Not);
                    }
                    GenerateSpace();
                }

                if (node.InTokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.InPredicate)
                {
                    TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.InTokenId, out var operate);
                    GenerateIdentifierWithoutCheck(operate);
                }
                else
                {
                    GenerateKeyword(Zennemex.Renvevio.Sql.SqlTokenType.In);
                }
            }

            // A non-empty value list is written parenthesised and comma-separated; an empty list
            // means the right-hand side is the subquery.
            if (node.Values.Count > 0)
            {
                GenerateSpace();
                GenerateParenthesisedCommaSeparatedList(node.Values);
            }
            else
            {
                GenerateSpaceAndFragmentIfNotNull(node.Subquery);
            }
        }

        public override void ExplicitVisit(LikePredicate node)
        {
            // Follows the same steps as the IN predicate: operand, optional negation word or NOT,
            // the LIKE word or keyword, then the pattern.
            GenerateFragmentIfNotNull(node.FirstExpression);
            if (node.NotDefined)
            {
                if (node.NotTokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.BooleanNotExpression)
                {
                    TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.NotTokenId, out var operate);
                    GenerateIdentifierWithoutCheck(operate);
                }
                else
                {
                    GenerateKeyword(Zennemex.Renvevio.Sql.SqlTokenType.Not);
                }
                GenerateSpace();
            }

            if (node.LikeTokenId == (int)Zennemex.Renvevio.Sql.SqlTokenType.LikePredicate)
            {
                TokenMapping.TryGetValue((Zennemex.Renvevio.Sql.SqlTokenType)node.LikeTokenId, out var operate);
                GenerateIdentifierWithoutCheck(operate);
            }
            else
            {
                GenerateKeyword(Zennemex.Renvevio.Sql.SqlTokenType.Like);
            }

            GenerateSpaceAndFragmentIfNotNull(node.SecondExpression);
        }
    }
}
