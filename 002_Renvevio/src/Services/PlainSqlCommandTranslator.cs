/*
 * Converts report and query expressions into SQL text. System-variable tokens become quoted
 * literals or @s parameters, sheet and field names become physical table and column names, LIKE
 * patterns and IN lists are rewritten, and sets of table relations are chained into JOIN clauses
 * or a whole FROM expression. Relation sets of several entity types are projected into the private
 * JoinTable shape so that one routine, CombineJoinRelation, builds their JOIN text;
 * TableRelationEntity sets have their own copy of that routine, which BuildFromExpression calls.
 * The only instance state is an XML document loaded once in the constructor and read through XPath
 * to list database functions. Every other method is an independent string or collection transform
 * with no shared state.
 */
namespace Renvevio.Services
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    using DomainModels;
    using Interfaces;
    using Microsoft.Extensions.PlatformAbstractions;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    #endregion

    public class PlainSqlCommandTranslator : ISqlCommandTranslator
    {
        #region Constants and Fields

        /// <summary>
        /// File name appended to the application base path in the constructor; GetDbFunctions
        /// expects its root element to be DBParmater.
        /// </summary>
        private const string FormulaFile = "functions.xml";

        /// <summary>
        /// Null when the file is absent or cannot be parsed; GetMultiNodeAllAttribute checks for
        /// this and returns an empty list instead of querying.
        /// </summary>
        private readonly XmlDocument _xmlDocument;

        private readonly Lazy<IList<string>> _aggregateFunction;

        #endregion

        #region Constructors and Destructors

        public PlainSqlCommandTranslator()
        {
            // Plain string concatenation with no separator added, so the base path must already
            // end with a directory separator for the file to be found.
            var xmlFilePath = PlatformServices.Default.Application.ApplicationBasePath + FormulaFile;
            if (!File.Exists(xmlFilePath))
            {
                // A missing file is not an error: the document stays null and XML lookups later
                // yield empty lists.
                return;
            }
            this._xmlDocument = new XmlDocument();
            try
            {
                // Any load failure, such as malformed XML, is swallowed and the field reset to
                // null, so the service still constructs and behaves as if the file were absent.
                this._xmlDocument.Load(xmlFilePath);
            }
            catch (Exception)
            {
                this._xmlDocument = null;
            }

            this._aggregateFunction = new Lazy<IList<string>>(() =>
            {
                return new List<string>
                       {
                           "合计(",
                           "平均(",
                           "计数(",
                           "计数排除重复(",
                           "最大值(",
                           "最小值(",
                           "最晚(",
                           "最早(",
                           "max(",
                           "min(",
                           "avg(",
                           "sum(",
                           "count("
                       };
            });
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Runs an XPath query against the loaded document and returns one string array per matched
        /// node, holding that node's attribute values in the order they appear in the XML, without
        /// their names. Callers must therefore know the attribute order in the file. A null
        /// document or an empty path gives an empty list rather than an exception.
        /// </summary>
        public List<string[]> GetMultiNodeAllAttribute(string path)
        {
            var list = new List<string[]>();
            if (this._xmlDocument == null || string.IsNullOrEmpty(path))
            {
                return list;
            }
            var xmlNodeList = this._xmlDocument.SelectNodes(path);
            if (xmlNodeList == null)
            {
                return list;
            }
            foreach (XmlNode xmlNode in xmlNodeList)
            {
                // Nodes with no attribute collection, such as text nodes selected by the path, are
                // skipped, so the result can have fewer entries than matched nodes.
                if (xmlNode?.Attributes == null)
                {
                    continue;
                }
                // The array length equals that node's own attribute count, so entries differ in
                // length when nodes carry different attributes.
                var item = new string[xmlNode.Attributes.Count];
                for (var i = 0; i < xmlNode.Attributes.Count; i++)
                {
                    item[i] = xmlNode.Attributes[i].Value;
                }
                list.Add(item);
            }
            return list;
        }

        public List<string[]> GetDbFunctions()
        {
            // Each array holds the attribute values of one DBFunction element, in the order they
            // are written in the file.
            return this.GetMultiNodeAllAttribute("/DBParmater/DBFunctions/DBFunction");
        }

        /// <summary>
        /// Inlines the current user's values in place of system-variable tokens, each as a
        /// single-quoted SQL literal with embedded quotes doubled (ab'c becomes 'ab''c'). The
        /// builder is modified in place and also returned. A null value, or one that is not a
        /// UserContext, leaves the text untouched. A null property becomes the empty literal '',
        /// because the null-conditional yields null and that interpolates as nothing.
        /// </summary>
        public StringBuilder TranslateSystemValue(StringBuilder source, object value)
        {
            if (value == null)
            {
                return source;
            }
            var context = value as UserContext;
            if (context == null)
            {
                return source;
            }
            source.Replace("系统变量.当前用户ID", $"'{context.Id}'");
            source.Replace("系统变量.当前用户姓名", $"'{context.Name?.Replace("'", "''")}'");
            source.Replace("系统变量.当前用户登录名", $"'{context.LoginName?.Replace("'", "''")}'");
            source.Replace("系统变量.当前用户角色", $"'{context.Roles?.Replace("'", "''")}'");
            source.Replace("系统变量.当前用户所在部门", $"'{context.DeptName?.Replace("'", "''")}'");
            source.Replace("系统变量.当前用户部门编号", $"'{context.DeptCode?.Replace("'", "''")}'");
            source.Replace("系统变量.当前用户部门全称", $"'{context.DeptFullName?.Replace("'", "''")}'");
            source.Replace("系统变量.当前登录IP", $"'{context.Ip?.Replace("'", "''")}'");
            // The date-time token must be replaced before the date token, because the date token
            // is a prefix of it; in the other order the date-time token would turn into a quoted
            // date followed by its leftover suffix.
            source.Replace("系统变量.当前日期时间", $"'{DateTime.Now:yyyy-MM-dd HH:mm:ss}'");
            source.Replace("系统变量.当前日期", $"'{DateTime.Now:yyyy-MM-dd}'");
            source.Replace("系统变量.当前用户所在单位", $"'{context.UnitName?.Replace("'", "''")}'");
            source.Replace("系统变量.当前用户单位编号", $"'{context.UnitCode?.Replace("'", "''")}'");
            return source;
        }

        public void TranslateSystemSymbol(StringBuilder builder)
        {
            builder.Replace("系统变量.当前用户ID", "@s1");
            builder.Replace("系统变量.当前用户姓名", "@s2");
            builder.Replace("系统变量.当前用户登录名", "@s3");
            builder.Replace("系统变量.当前用户角色", "@s4");
            builder.Replace("系统变量.当前用户所在部门", "@s5");
            builder.Replace("系统变量.当前用户部门编号", "@s6");
            builder.Replace("系统变量.当前用户兼职部门", "@s7");
            // Date-time is replaced before date for the same prefix reason as in
            // TranslateSystemValue, which is why @s9 is assigned before @s8.
            builder.Replace("系统变量.当前日期时间", "@s9");
            builder.Replace("系统变量.当前日期", "@s8");
            builder.Replace("系统变量.当前登录IP", "@s10");
            builder.Replace("系统变量.当前用户所在单位", "@s11");
            builder.Replace("系统变量.当前用户单位编号", "@s12");
        }

        /// <summary>
        /// 转换LIKE运算符，使其支持%字段%型运算
        /// </summary>
        /// <param name="source">源SQ字符串</param>
        public string TransSqlLikeOperator(string source)
        {
            // Rewrites every whole-word LIKE, in any case and with its surrounding whitespace, as
            // upper-case LIKE with exactly one space on each side; the ordinal check below and the
            // later Replace(" LIKE ", ...) rely on that exact spelling.
            source = Regex.Replace(source, @"\s*\bLIKE\b\s*", " LIKE ", RegexOptions.IgnoreCase);
            // After normalization an ordinal search is enough; text with no LIKE is returned
            // already normalized.
            if (source.IndexOf("LIKE", StringComparison.Ordinal) <= -1)
            {
                return source;
            }
            var lastIndex = 0;
            var isLeft = true;
            var resultTempString = string.Empty;

            // First pass stitches separate wildcard literals into the neighbouring value. Each '%'
            // literal, with any spacing, alternately becomes an opening " '%" and a closing "%' ",
            // so LIKE '%' [T].[F] '%' turns into LIKE '%[T].[F]%' . The toggle runs across the
            // whole string, so such literals are expected in pairs.
            var matches = new Regex(@"\s*'\s*%\s*'\s*");
            foreach (Match m in matches.Matches(source))
            {
                resultTempString += source.Substring(lastIndex, m.Index - lastIndex);
                if (isLeft)
                {
                    resultTempString += " '%";
                }
                else
                {
                    resultTempString += "%' ";
                }
                lastIndex = m.Index + m.Length;
                isLeft = !isLeft;
            }
            resultTempString += source.Substring(lastIndex);

            // Second pass: each LIKE followed by one quoted token (no inner spaces, optional % at
            // either end) is rebuilt. The matches are found in the text as it was before any
            // rewrite, so each one is replaced by its text rather than by its index, which keeps
            // working after earlier replacements change lengths.
            var lm = new Regex(@"\s*\bLIKE\s*'\s*%?\s*\S+\s*%?\s*'\s*");
            foreach (Match m in lm.Matches(resultTempString))
            {
                var value = m.Value;
                // Strips the keyword and then every quote, leaving only the token and its % signs;
                // " LIKE '%abc%' " becomes %abc%.
                value = value.Replace(" LIKE ", string.Empty);
                value = value.Replace("'", string.Empty).Trim();
                // leftMargin records the wildcards as bits: 1 for a leading %, 2 for a trailing %,
                // so 3 means both and 0 means none.
                var leftMargin = 0;
                if (value.StartsWith("%"))
                {
                    leftMargin++;
                    value = value.Substring(1);
                }
                if (value.EndsWith("%"))
                {
                    leftMargin += 2;
                    value = value.Substring(0, value.Length - 1);
                }
                // A token containing "].[" is taken as a [table].[field] reference. The wildcards
                // are emitted as separate '%' literals joined with +, so the column's value is
                // matched: %[T].[F]% gives LIKE '%'+[T].[F]+'%'.
                if (value.IndexOf("].[", StringComparison.Ordinal) > 0)
                {
                    switch (leftMargin)
                    {
                        case 0:
                            resultTempString = resultTempString.Replace(m.Value, " LIKE " + value + " ");
                            break;
                        case 1:
                            resultTempString = resultTempString.Replace(m.Value, " LIKE '%'+" + value + " ");
                            break;
                        case 2:
                            resultTempString = resultTempString.Replace(m.Value, " LIKE " + value + "+'%' ");
                            break;
                        case 3:
                            resultTempString = resultTempString.Replace(m.Value, " LIKE '%'+" + value + "+'%' ");
                            break;
                    }
                }

                else
                {
                    // Any other token is a literal pattern and is requoted with its wildcards
                    // inside the quotes: abc% gives LIKE 'abc%'.
                    switch (leftMargin)
                    {
                        case 0:
                            resultTempString = resultTempString.Replace(m.Value, " LIKE '" + value + "' ");
                            break;
                        case 1:
                            resultTempString = resultTempString.Replace(m.Value, " LIKE '%" + value + "' ");
                            break;
                        case 2:
                            resultTempString = resultTempString.Replace(m.Value, " LIKE '" + value + "%' ");
                            break;
                        case 3:
                            resultTempString = resultTempString.Replace(m.Value, " LIKE '%" + value + "%' ");
                            break;
                    }
                }
            }
            source = resultTempString;
            return source;
        }

        /// <summary>
        /// 转换sql语句内的in(x,x,x)语句为UNION子查询
        /// </summary>
        /// <param name="source">源SQL命令</param>
        /// <returns>转换后的SQL命令</returns>
        public string TransSqlInOperator(string source)
        {
            // pos is the scan cursor. Each IN( that is found moves it just past the opening
            // parenthesis, and after a rewrite it also skips the inserted text, so the generated
            // SELECTs are not scanned again.
            int pos = 0;

            // The search runs on an upper-cased copy, so in( and In( are found too; a space is
            // required before IN, so a name ending in IN followed by ( is not treated as an IN
            // list.
            while (source.Substring(pos).ToUpper().IndexOf(" IN(", StringComparison.Ordinal) > -1)
            {
                // IndexOf gives the position of the leading space; adding 4, the length of " IN(",
                // lands on the first character inside the list.
                pos += source.Substring(pos).ToUpper().IndexOf(" IN(", StringComparison.Ordinal) + 4;
                // Parenthesis depth, starting at 1 for the IN( just passed. The list ends where
                // the depth returns to 0, so nested parentheses such as function calls stay inside
                // the list.
                int pos2 = 1;

                for (int i = pos + 1; i < source.Length; i++)
                {
                    if (source[i].ToString() == "(")
                    {
                        pos2++;
                    }
                    if (source[i].ToString() == ")")
                    {
                        pos2--;
                    }
                    if (pos2 == 0)
                    {
                        StringBuilder temp = new StringBuilder();
                        var s = source.Substring(pos, i - pos).Trim();
                        // A list that already holds a subquery is left as it is; the break keeps
                        // pos after this IN(, so the outer loop moves on to the next one.
                        if (s.ToUpper().IndexOf("SELECT", StringComparison.Ordinal) > -1)
                        {
                            break;
                        }
                        var ss = s.Split(',');

                        // If any element is quoted, every element is made quoted: the list 'a', b
                        // is split, trimmed and rebuilt as 'a' and 'b'.
                        if (s.IndexOf("'", StringComparison.Ordinal) > -1)
                        {
                            for (int k = 0; k < ss.Length; k++)
                            {
                                var temp2 = ss[k].Trim();
                                if (!temp2.EndsWith("'"))
                                {
                                    temp2 += "'";
                                }
                                if (!temp2.StartsWith("'"))
                                {
                                    temp2 = "'" + temp2;
                                }
                                ss[k] = temp2;
                            }
                        }

                        if (ss.Length == 0)
                        {
                            break;
                        }
                        // Each non-empty element becomes its own SELECT DISTINCT, and the elements
                        // are joined with UNION; IN(1,2) becomes IN( SELECT DISTINCT 1 UNION
                        // SELECT DISTINCT 2).
                        for (int j = 0; j < ss.Length; j++)
                        {
                            if (ss[j].Trim() != "")
                            {
                                temp.Append(" SELECT DISTINCT " + ss[j]);
                                // A [T].[F] element is a column reference, so it gets a FROM on
                                // its table part (the text up to and including the first ]) and
                                // null values are excluded: SELECT DISTINCT [T].[F] FROM [T] WHERE
                                // [T].[F] IS NOT NULL.
                                if (ss[j].IndexOf("].[", StringComparison.Ordinal) > -1)
                                {
                                    temp.Append(" FROM " + ss[j].Substring(0, ss[j].IndexOf("].[", StringComparison.Ordinal) + 1) + " WHERE " + ss[j] + " IS NOT NULL ");
                                }
                                temp.Append(" UNION ");
                            }
                        }
                        // Drops the trailing " UNION " (7 characters). When every element was
                        // blank the builder is empty and the list becomes empty.
                        if (temp.Length > 7)
                        {
                            temp.Remove(temp.Length - 7, 7);
                        }

                        // source.Substring(i) starts at the closing parenthesis, so that
                        // parenthesis is kept after the inserted text.
                        source = source.Substring(0, pos) + temp + source.Substring(i);
                        pos += temp.Length;
                        break;
                    }
                }
            }
            return source;
        }

        /// <summary>
        /// Collects the sheets and fields that the expression references as the fixed prefix
        /// followed by .[sheet].[field], looking each one up by Name in dataSheets. The result
        /// holds new sheet objects that copy Id, Type, Name, TableName and ExtType, and whose
        /// Children list only the referenced fields; those field entries are the very instances
        /// found in dataSheets. References to unknown sheets or fields are ignored, and a null or
        /// empty expression gives an empty list.
        /// </summary>
        public IList<DataSheetEntity> ParseSqlCommandParameter(string expression, IList<DataSheetEntity> dataSheets)
        {
            var list = new List<DataSheetEntity>();
            // Bracketed names cannot contain [ or ], so group 1 captures exactly the sheet name
            // and group 2 exactly the field name.
            var regex = new Regex(@"本报表\.\[([^[\]]+)\]\.\[([^[\]]+)\]");
            if (string.IsNullOrEmpty(expression))
            {
                return list;
            }
            var collection = regex.Matches(expression);
            var set = new HashSet<int>(collection.Count);
            foreach (Match match in collection)
            {
                // Repeated references are skipped by comparing hash codes of the matched text, so
                // each sheet and field pair is resolved once.
                if (!set.Add(match.Value.GetHashCode()) || match.Groups.Count < 3)
                {
                    continue;
                }
                var sheetName = match.Groups[1].Value;
                var fieldName = match.Groups[2].Value;
                // FirstOrDefault means duplicate sheet or field names resolve to the first one in
                // input order.
                var sheet = dataSheets.FirstOrDefault(e => e.Name == sheetName);
                var field = sheet?.Children.FirstOrDefault(e => e.Name == fieldName);
                if (field == null)
                {
                    continue;
                }
                // Output is grouped by sheet Id: a further field of a sheet already in the list is
                // appended to that sheet's Children unless a field with the same Id is already
                // there.
                var newSheet = list.FirstOrDefault(e => e.Id == sheet.Id);
                if (newSheet == null)
                {
                    newSheet = new DataSheetEntity
                               {
                                   Id = sheet.Id,
                                   Type = sheet.Type,
                                   Name = sheet.Name,
                                   TableName = sheet.TableName,
                                   ExtType = sheet.ExtType,
                                   Children = new List<DataFieldEntity>
                                              {
                                                  field
                                              }
                               };
                    list.Add(newSheet);
                }
                else if (newSheet.Children.All(e => e.Id != field.Id))
                {
                    newSheet.Children.Add(field);
                }
            }
            return list;
        }

        /// <summary>
        /// Builds the same result as the single-expression overload, but over many strings that
        /// share one duplicate set, so a reference repeated in different strings is resolved once.
        /// A null source gives an empty list, and null or empty strings are skipped.
        /// </summary>
        public IList<DataSheetEntity> ParseSqlCommandParameter(IEnumerable<string> source, IList<DataSheetEntity> dataSheets)
        {
            var list = new List<DataSheetEntity>();
            if (source == null)
            {
                return list;
            }
            var regex = new Regex(@"本报表\.\[([^[\]]+)\]\.\[([^[\]]+)\]");
            var set = new HashSet<int>(100);
            foreach (var match in source.Where(e => !string.IsNullOrEmpty(e)).SelectMany(s => regex.Matches(s)))
            {
                if (!set.Add(match.Value.GetHashCode()) || match.Groups.Count < 3)
                {
                    continue;
                }
                var sheetName = match.Groups[1].Value;
                var fieldName = match.Groups[2].Value;
                var sheet = dataSheets.FirstOrDefault(e => e.Name == sheetName);
                var field = sheet?.Children.FirstOrDefault(e => e.Name == fieldName);
                if (field == null)
                {
                    continue;
                }
                var newSheet = list.FirstOrDefault(e => e.Id == sheet.Id);
                if (newSheet == null)
                {
                    newSheet = new DataSheetEntity
                               {
                                   Id = sheet.Id,
                                   Type = sheet.Type,
                                   Name = sheet.Name,
                                   TableName = sheet.TableName,
                                   ExtType = sheet.ExtType,
                                   Children = new List<DataFieldEntity>
                                              {
                                                  field
                                              }
                               };
                    list.Add(newSheet);
                }
                else if (newSheet.Children.All(e => e.Id != field.Id))
                {
                    newSheet.Children.Add(field);
                }
            }
            return list;
        }

        /// <summary>
        /// Rewrites logical names into physical ones in place: [sheet].[field] becomes
        /// [TableName].[Column] for each field in Children, then any remaining [sheet] becomes
        /// [TableName].
        /// </summary>
        public void TranslateTableFieldName(StringBuilder builder, IEnumerable<DataSheetEntity> dataSheets)
        {
            foreach (var sheet in dataSheets)
            {
                // Field pairs go first, because replacing the bare [sheet] earlier would change
                // the prefix of every [sheet].[field] and they would no longer match. A pair whose
                // field is not in Children keeps its field name and only has its table part
                // renamed, so [S].[X] becomes [T].[X].
                foreach (var field in sheet.Children)
                {
                    builder.Replace("[" + sheet.Name + "].[" + field.Name + "]", $"[{sheet.TableName}].[{field.Column}]");
                }
                builder.Replace("[" + sheet.Name + "]", $"[{sheet.TableName}]");
            }
        }

        /// <summary>
        /// Visits the same sheets and fields in the same order as the overload above (each field of
        /// a sheet, then the sheet itself) but passes them to callbacks instead of editing text.
        /// Either callback may be null, in which case it is skipped.
        /// </summary>
        public void TranslateTableFieldName(IEnumerable<DataSheetEntity> dataSheets, Action<DataSheetEntity, DataFieldEntity> fieldAction, Action<DataSheetEntity> tableAction)
        {
            foreach (var sheet in dataSheets)
            {
                foreach (var field in sheet.Children)
                {
                    fieldAction?.Invoke(sheet, field);
                }
                tableAction?.Invoke(sheet);
            }
        }

        /// <summary>
        /// Maps relation operator codes to space-padded JOIN keywords so that they can be placed
        /// directly between bracketed table ids; any code other than the three known ones, null
        /// included, falls back to LEFT JOIN.
        /// </summary>
        public string TranslateJoinOperator(string type)
        {
            switch (type)
            {
                case "==":
                    return " JOIN ";
                case "*=":
                    return " LEFT JOIN ";
                case "=*":
                    return " RIGHT JOIN ";
                default:
                    return " LEFT JOIN ";
            }
        }

        /// <summary>
        /// Chains a set of relations into one JOIN clause in which tables appear as [id]
        /// placeholders, which BuildFromExpression later swaps for real names. Uses the same
        /// algorithm as CombineJoinRelation, applied directly to TableRelationEntity. An empty
        /// collection gives null.
        /// </summary>
        public string CombineRelation(ICollection<TableRelationEntity> collection)
        {
            var master = collection.FirstOrDefault();
            if (master == null)
            {
                return null;
            }
            // passedRelations holds the relations already written and passedTable the tables
            // already in the clause. The first relation seeds both, so the clause always starts
            // from its two tables.
            var passedRelations = new HashSet<int>(collection.Count)
                                  {
                                      master.Id
                                  };
            var passedTable = new HashSet<int?>(2 * collection.Count)
                              {
                                  master.LeftTableId,
                                  master.RightTableId
                              };
            var result = new StringBuilder(1024);
            result.Append(string.Format("[{0}]{1}[{2}] ON ({3})", master.LeftTableId, this.TranslateJoinOperator(master.Operator), master.RightTableId, master.Condition));
            var flags = new[] { "==", "*=", "=*" };
            // Remaining relations are taken by operator: inner joins first, then left, then right.
            // A relation with any other operator is never appended as a join of its own, though
            // the AND step below can still attach its condition.
            for (var i = 0; i < flags.Length; i++)
            {
                var operation = flags[i];
                var relations = collection.Where(item => item.Operator.Equals(operation));
                foreach (var relation in relations)
                {
                    if (passedRelations.Contains(relation.Id))
                    {
                        continue;
                    }
                    var leftIncluded = passedTable.Contains(relation.LeftTableId);
                    var rightIncluded = passedTable.Contains(relation.RightTableId);
                    // lastAddedId stays 0 when the relation adds no new table, because both of its
                    // tables are already present or neither is. Such a relation is not written in
                    // this pass, and the check below also treats a non-positive table id as no
                    // table added.
                    int? lastAddedId = 0;
                    if (leftIncluded && !rightIncluded)
                    {
                        result.Append(string.Format("{0}[{1}] ON ({2})", this.TranslateJoinOperator(relation.Operator), relation.RightTableId, relation.Condition));
                        passedTable.Add(relation.RightTableId);
                        passedRelations.Add(relation.Id);
                        lastAddedId = relation.RightTableId;
                    }
                    else if (rightIncluded && !leftIncluded)
                    {
                        result.Append(string.Format("{0}[{1}] ON ({2})", this.TranslateJoinOperator(relation.Operator), relation.LeftTableId, relation.Condition));
                        passedTable.Add(relation.LeftTableId);
                        passedRelations.Add(relation.Id);
                        lastAddedId = relation.LeftTableId;
                    }
                    if (lastAddedId <= 0)
                    {
                        continue;
                    }
                    // Any relation not yet written that links the just-added table to a table
                    // already present is folded into the new ON clause as AND (condition) and
                    // marked written, whatever its operator. With 1==2 (a), 1==3 (c) and 2*=3 (b),
                    // the result is [1] JOIN [2] ON (a) JOIN [3] ON (c) AND (b).
                    foreach (var less in collection.Where(item => !passedRelations.Contains(item.Id)))
                    {
                        if ((less.LeftTableId != lastAddedId || !passedTable.Contains(less.RightTableId)) && (less.RightTableId != lastAddedId || !passedTable.Contains(less.LeftTableId)))
                        {
                            continue;
                        }
                        result.Append(" AND (" + less.Condition + ")");
                        passedRelations.Add(less.Id);
                    }
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Builds a FROM list. Relations are grouped into connected join chains written with
        /// [tableId] placeholders, the chains are joined by commas, then the placeholders are
        /// replaced by each source's NativeName and any source that is not mentioned is appended as
        /// its own item. With no sources it returns the fixed table name tb_sys_temporary.
        /// </summary>
        public string BuildFromExpression(IList<TableRelationEntity> relations, IList<TableSourceEntity> sources, IList<DataSheetEntity> sheets, int id)
        {
            if (!sources.Any())
            {
                return "tb_sys_temporary";
            }
            var nonSystemId = int.MinValue;
            var joinedRelations = new List<TableRelationEntity>(relations);
            // Adds a synthetic left join (*=) on the RID columns from each sheet of Type 0 to
            // every sheet of another Type that has the same Owner. Their ids count up from
            // int.MinValue, so they are distinct from each other and lie below any non-negative
            // stored id; their Owner is the id argument, and the grouping walk below groups
            // relations by Owner.
            joinedRelations.AddRange(sheets.Where(e => e.Type == 0).SelectMany(masterSheet => sheets.Where(e => e.Owner == masterSheet.Owner && e.Type != 0), (masterSheet, sheet) => new TableRelationEntity
                                                                                                                                                                            {
                                                                                                                                                                                Id = nonSystemId++,
                                                                                                                                                                                Owner = id,
                                                                                                                                                                                LeftTableId = masterSheet.Id,
                                                                                                                                                                                RightTableId = sheet.Id,
                                                                                                                                                                                Operator = "*=",
                                                                                                                                                                                Condition = $"[{masterSheet.Id}].RID = [{sheet.Id}].RID"
                                                                                                                                                                            }));
            var passedRelations = new HashSet<int>(joinedRelations.Count);
            var combieTables = new Dictionary<int, List<TableRelationEntity>>();
            foreach (var relation in joinedRelations)
            {
                if (passedRelations.Contains(relation.Id))
                {
                    continue;
                }
                // A relation with a blank condition is marked done and starts no group.
                if (string.IsNullOrWhiteSpace(relation.Condition))
                {
                    passedRelations.Add(relation.Id);
                    continue;
                }
                var relatedConditions = new List<TableRelationEntity>
                                        {
                                            relation
                                        };
                // Breadth-first walk: relatedConditions grows while it is being indexed, so every
                // relation with the same Owner that shares a table with any relation already in
                // the group joins that group. Each group is therefore one connected component.
                // Members are compared by Id and marked done, so they do not start groups of their
                // own.
                for (var i = 0; i < relatedConditions.Count; i++)
                {
                    var part = relatedConditions.ElementAt(i);
                    foreach (var other in joinedRelations.Where(item => item.Owner == part.Owner && item.Id != part.Id && (item.LeftTableId == part.LeftTableId || item.LeftTableId == part.RightTableId || item.RightTableId == part.LeftTableId || item.RightTableId == part.RightTableId)))
                    {
                        if (!relatedConditions.Contains(other, Equality<TableRelationEntity>.CreateComparer(e => e.Id)))
                        {
                            passedRelations.Add(other.Id);
                            relatedConditions.Add(other);
                        }
                    }
                }
                passedRelations.Add(relation.Id);
                // Keyed by the id of the relation that started the group; done relations are
                // skipped above, so no id is added twice.
                combieTables.Add(relation.Id, relatedConditions);
            }
            var expressionList = new List<string>();
            foreach (var table in combieTables)
            {
                // A single relation is written directly. Larger groups go through CombineRelation,
                // and a null or empty chain is dropped.
                if (table.Value.Count == 1)
                {
                    var part = table.Value.First();
                    expressionList.Add($"[{part.LeftTableId}]{this.TranslateJoinOperator(part.Operator)}[{part.RightTableId}] ON ({part.Condition})");
                }
                else
                {
                    var part = this.CombineRelation(table.Value);
                    if (!string.IsNullOrEmpty(part))
                    {
                        expressionList.Add(part);
                    }
                }
            }
            // Separate groups are joined with commas, which makes them independent FROM items.
            var result = string.Join(',', expressionList);
            foreach (var source in sources)
            {
                // The placeholder includes its brackets, so [1] never matches inside [12]. The
                // replacement also reaches [id] text inside ON conditions, such as the synthetic
                // [id].RID ones.
                if (result.IndexOf($"[{source.TableId}]", StringComparison.Ordinal) < 0)
                {
                    // A source not referenced by any join is still listed. When there were no
                    // joins the result starts empty, so it begins with a comma, which the final
                    // Trim removes: no relations and one source with NativeName T give ",[T]",
                    // returned as [T].
                    result += ",[" + source.NativeName + "]";
                }
                else
                {
                    result = result.Replace($"[{source.TableId}]", "[" + source.NativeName + "]");
                }
            }
            return result.Trim(',');
        }

        /// <summary>
        /// 组合查询关联
        /// </summary>
        public string CombineRelation(ICollection<QueryFormulaRelationEntity> relations)
        {
            // Copies only the fields that the chaining needs into JoinTable, so
            // CombineJoinRelation can serve every relation type. The result follows the same rules
            // as the TableRelationEntity overload, and the sibling overloads below do the same for
            // their own entity types.
            var collection = relations.Select(e => new JoinTable
                                                   {
                                                       Id = e.Id,
                                                       LeftTableId = e.LeftTableId,
                                                       RightTableId = e.RightTableId,
                                                       Operator = e.Operator,
                                                       Condition = e.Condition
                                                   }).ToList();
            return this.CombineJoinRelation(collection);
        }

        /// <summary>
        /// 组合读取传值关联
        /// </summary>
        public string CombineRelation(ICollection<WriteFormulaRelationEntity> relation)
        {
            var collection = relation.Select(e => new JoinTable
                                                   {
                                                       Id = e.Id,
                                                       LeftTableId = e.LeftTableId,
                                                       RightTableId = e.RightTableId,
                                                       Operator = e.Operator,
                                                       Condition = e.Condition
                                                   })
                                     .ToList();
            return this.CombineJoinRelation(collection);
        }

        /// <summary>
        /// 组合联合视图关联
        /// </summary>
        public string CombineRelation(ICollection<ViewSourceRelationEntity> relation)
        {
            var collection = relation.Select(e => new JoinTable
                                                   {
                                                       Id = e.Id,
                                                       LeftTableId = e.LeftTableId,
                                                       RightTableId = e.RightTableId,
                                                       Operator = e.Operator,
                                                       Condition = e.Condition
                                                   })
                                     .ToList();
            return this.CombineJoinRelation(collection);
        }

        /// <summary>
        /// 组合数据规范表单关联
        /// </summary>
        public string CombineRelation(ICollection<DataSpecListRelationEntity> relation)
        {
            var collection = relation.Select(e => new JoinTable
                                                   {
                                                       Id = e.Id,
                                                       LeftTableId = e.LeftTableId,
                                                       RightTableId = e.RightTableId,
                                                       Operator = e.Operator,
                                                       Condition = e.Condition
                                                   })
                                     .ToList();
            return this.CombineJoinRelation(collection);
        }

        /// <summary>
        /// 组合控件数据源关联
        /// </summary>
        public string CombineRelation(ICollection<ControlSourceRelationEntity> relation)
        {
            var collection = relation.Select(e => new JoinTable
                                                   {
                                                       Id = e.Id,
                                                       LeftTableId = e.LeftTableId,
                                                       RightTableId = e.RightTableId,
                                                       Operator = e.Operator,
                                                       Condition = e.Condition
                                                   })
                                     .ToList();
            return this.CombineJoinRelation(collection);
        }

        /// <summary>
        /// 组合数据规范树关联
        /// </summary>
        public string CombineRelation(ICollection<DataSpecTreeRelationEntity> relation)
        {
            var collection = relation.Select(e => new JoinTable
                                                   {
                                                       Id = e.Id,
                                                       LeftTableId = e.LeftTableId,
                                                       RightTableId = e.RightTableId,
                                                       Operator = e.Operator,
                                                       Condition = e.Condition
                                                   })
                                     .ToList();
            return this.CombineJoinRelation(collection);
        }

        /// <summary>
        /// 组合预警来源表单关联
        /// </summary>
        public string CombineRelation(ICollection<WarningSourceRelationEntity> relation)
        {
            var collection = relation.Select(e => new JoinTable
                                                   {
                                                       Id = e.Id,
                                                       LeftTableId = e.LeftTableId,
                                                       RightTableId = e.RightTableId,
                                                       Operator = e.Operator,
                                                       Condition = e.Condition
                                                   })
                                     .ToList();
            return this.CombineJoinRelation(collection);
        }

        /// <summary>
        /// 返回第一个含有中文的表达式，没有则返回null
        /// </summary>
        /// <param name="builder">输入表达式</param>
        public string CheckNonAsciiExpression(StringBuilder builder)
        {
            if (builder == null || builder.Length < 0)
            {
                return null;
            }
            var expression = builder.ToString();
            if (string.IsNullOrWhiteSpace(expression))
            {
                return null;
            }
            // Matches one character in the CJK unified ideograph range.
            var chinese = new Regex(@"[一-龥]");
            // Finds a bracketed name preceded by any character other than a dot. This catches a
            // leading name such as the sheet in [sheet].[field], but not the field after the dot.
            // Because one preceding character is required, a name at the very start of the text is
            // not found.
            var match = new Regex(@"[^\.]\[([^[\]])+\]");
            for (var m = match.Match(expression); m.Success; m = m.NextMatch())
            {
                // The first group is the whole match (group 0), so the whole matched text,
                // including its preceding character, is tested and returned. For a+[X] where X
                // holds a CJK ideograph, the method returns +[X].
                var group = m.Groups.OfType<Group>().FirstOrDefault();
                if (group == null)
                {
                    continue;
                }
                foreach (Capture capture in group.Captures)
                {
                    if (chinese.IsMatch(capture.Value))
                    {
                        return m.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 返回第一个含有中文的表名.字段，没有则返回null
        /// </summary>
        /// <param name="builder">输入表达式</param>
        public string CheckNonAsciiExpressionForField(StringBuilder builder)
        {
            if (builder == null || builder.Length < 0)
            {
                return null;
            }
            var expression = builder.ToString();
            if (string.IsNullOrWhiteSpace(expression))
            {
                return null;
            }
            var chinese = new Regex(@"[一-龥]");
            // Requires a [name].[name] pair preceded by a non-dot character; the + after the first
            // ] lets extra closing brackets through. The whole pair is tested and returned, so a
            // CJK character in either the table part or the field part triggers a result.
            var match = new Regex(@"[^\.]\[([^[\]])+\]+\.\[([^[\]])+\]");
            for (var m = match.Match(expression); m.Success; m = m.NextMatch())
            {
                var group = m.Groups.OfType<Group>().FirstOrDefault();
                if (group == null)
                {
                    continue;
                }
                foreach (Capture capture in group.Captures)
                {
                    if (chinese.IsMatch(capture.Value))
                    {
                        return m.Value;
                    }
                }
            }
            return null;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Chains JoinTable relations into one JOIN clause. The first relation opens the clause;
        /// the others are added in operator order ==, *=, =* when they bring in exactly one new
        /// table, and links between that new table and tables already present become AND
        /// conditions. Returns null for an empty collection.
        /// </summary>
        private string CombineJoinRelation(ICollection<JoinTable> collection)
        {
            var master = collection.FirstOrDefault();
            if (master == null)
            {
                return null;
            }
            var passedRelations = new HashSet<int>(collection.Count)
                                  {
                                      master.Id
                                  };
            var passedTable = new HashSet<int?>(2 * collection.Count)
                              {
                                  master.LeftTableId,
                                  master.RightTableId
                              };
            var result = new StringBuilder(1024);
            result.Append(string.Format("[{0}]{1}[{2}] ON ({3})", master.LeftTableId, this.TranslateJoinOperator(master.Operator), master.RightTableId, master.Condition));
            var flags = new[] { "==", "*=", "=*" };
            for (var i = 0; i < flags.Length; i++)
            {
                var operation = flags[i];
                var relations = collection.Where(item => item.Operator.Equals(operation));
                foreach (var relation in relations)
                {
                    if (passedRelations.Contains(relation.Id))
                    {
                        continue;
                    }
                    var leftIncluded = passedTable.Contains(relation.LeftTableId);
                    var rightIncluded = passedTable.Contains(relation.RightTableId);
                    int? lastAddedId = 0;
                    if (leftIncluded && !rightIncluded)
                    {
                        result.Append(string.Format("{0}[{1}] ON ({2})", this.TranslateJoinOperator(relation.Operator), relation.RightTableId, relation.Condition));
                        passedTable.Add(relation.RightTableId);
                        passedRelations.Add(relation.Id);
                        lastAddedId = relation.RightTableId;
                    }
                    else if (rightIncluded && !leftIncluded)
                    {
                        result.Append(string.Format("{0}[{1}] ON ({2})", this.TranslateJoinOperator(relation.Operator), relation.LeftTableId, relation.Condition));
                        passedTable.Add(relation.LeftTableId);
                        passedRelations.Add(relation.Id);
                        lastAddedId = relation.LeftTableId;
                    }
                    if (lastAddedId <= 0)
                    {
                        continue;
                    }
                    foreach (var less in collection.Where(item => !passedRelations.Contains(item.Id)))
                    {
                        if ((less.LeftTableId != lastAddedId || !passedTable.Contains(less.RightTableId)) && (less.RightTableId != lastAddedId || !passedTable.Contains(less.LeftTableId)))
                        {
                            continue;
                        }
                        result.Append(" AND (" + less.Condition + ")");
                        passedRelations.Add(less.Id);
                    }
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// 转换条件关系操作符
        /// </summary>
        /// <param name="type">操作符</param>
        public string TranslateConditionOperator(string type)
        {
            switch (type)
            {
                case "before":
                    return ">=";
                case "after":
                    return "<=";
                case "equals":
                    return "=";
                case "like":
                    return "LIKE";
                case "noequals":
                    return "<>";
                default:
                    return "=";
            }
        }

        /// <summary>
        /// 解析查询的对象参数
        /// </summary>
        /// <param name="s">数据参数列表</param>
        /// <returns>条件列表</returns>
        public List<QueryParamList> ParseQueryProperties(string[] s)
        {
            var list = new List<QueryParamList>();
            if (s != null && s.Any())
            {
                foreach (var t in s)
                {
                    try
                    {
                        // Only a top-level array is expanded; a JSON object or a quoted string
                        // goes to the else branch with its original text, quotes included.
                        if (JsonConvert.DeserializeObject(t) is JArray rootArray)
                        {
                            list.AddRange(rootArray.Select(jToken => new QueryParamList
                                                                     {
                                                                         IntField = jToken.SelectToken("id").Value<int>(),
                                                                         OperatorString = this.TranslateConditionOperator(jToken.SelectToken("op").Value<string>().ToLower()),
                                                                         Value = jToken.SelectToken("v").Value<string>()
                                                                     }));
                        }
                        else
                        {
                            list.Add(new QueryParamList
                                     {
                                         Value = t
                                     });
                        }
                    }
                    catch (Exception)
                    {
                        // Text that is not valid JSON, and any error raised while an element is
                        // mapped, lands here, so the string is kept as a raw Value and the loop
                        // continues with the next one.
                        list.Add(new QueryParamList
                                 {
                                     Value = t
                                 });
                    }
                }
            }
            return list;
        }

        #endregion

        #region Private Types

        /// <summary>
        /// The common shape into which the relation entity types are projected for
        /// CombineJoinRelation; table ids are non-nullable ints here.
        /// </summary>
        private class JoinTable
        {
            #region Public Properties

            public int Id { get; set; }

            public int LeftTableId { get; set; }

            public int RightTableId { get; set; }

            public string Operator { get; set; }

            public string Condition { get; set; }

            #endregion
        }

        #endregion
    }
}
