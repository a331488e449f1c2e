/*
 * Assembles EF Core relational SelectExpression trees over form data sheets directly, without
 * LINQ. Each Select method starts from CreateContext, which pairs an empty select with its own
 * parameter dictionary and name generator. It then adds aliased sheet tables through NewTable and
 * SelectFromTable and projects fields through Column or SystemColumn. Condition builders return
 * SqlExpression nodes for the caller to combine with BuildLogicPredicate and apply; ApplyKey and
 * BuildSelectPagination are the steps that write conditions and paging into a select themselves.
 * Sub-queries and count queries share the outer context's dictionary and generator, so parameter
 * names stay unique within one command, and the alias counter and lazily fetched expression
 * factory are instance state shared by all calls.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    /// <summary>
    /// Builds EF Core select expressions over the data sheets of forms: a sheet's table, its system
    /// columns (by NormalizedId), the filling user and department joins, predicates, orderings
    /// and paging. Every value goes into the select context's parameters.
    /// </summary>
    public class SqlExpressionBuilder : ISqlExpressionBuilder
    {
        /// <summary>
        /// Matches a field reference written as [sheet].[field], optionally preceded by a fixed
        /// prefix. The tn and fn groups capture the bracketed names, e.g. "[Orders].[Amount]"
        /// yields tn Orders and fn Amount; a name may hold any character except a closing bracket.
        /// </summary>
        private static readonly Regex FieldReference = new Regex(@"(本报表\.)?\[(?<tn>[^\]]+)\]\.\[(?<fn>[^\]]+)\]", RegexOptions.Compiled);

        private readonly IDbContextProvider _provider;
        private readonly ISqlCommandTranslator _translator;
        /// <summary>
        /// Resolved on first use through ExpressionFactory, from the context current at that
        /// moment, and then kept for the builder's lifetime.
        /// </summary>
        private ISqlExpressionFactory _expressionFactory;
        /// <summary>
        /// Never reset, so every table alias made by this builder is unique, including across
        /// sub-queries that share an outer select. Department and user tables draw from the same
        /// counter, so a master sheet whose table took t0 gets d1, u2 and u3 in JoinSources.
        /// </summary>
        private int _aliasCounter;

        public SqlExpressionBuilder(IDbContextProvider provider, ISqlCommandTranslator translator)
        {
            _provider = provider;
            _translator = translator;
        }

        /// <summary>
        /// Looked up in the model on each access; JoinSources reads the table and column names of
        /// both entity types from these.
        /// </summary>
        public IEntityType DeptEntityType => _provider.Context.Model.FindEntityType(typeof(DepartmentEntity));

        public IEntityType UserEntityType => _provider.Context.Model.FindEntityType(typeof(UserEntity));

        public ISqlExpressionFactory ExpressionFactory => _expressionFactory ??= _provider.Context.GetService<ISqlExpressionFactory>();

        /// <summary>
        /// The type mapping given to every comparison and AND/OR node built here.
        /// </summary>
        private RelationalTypeMapping BoolMapping => ExpressionFactory.FindMapping(typeof(bool));

        public IEnumerable<SelectContext> SelectRows(IList<DataSheetEntity> sheets, int key)
        {
            // Projects only fields with NormalizedId 0 and passes row 0, so each sheet yields
            // every row of the record; a sheet with null Children gets an empty projection. ToList
            // builds every context at once, in sheet order.
            return sheets.Select(sheet => SelectRows(sheet, sheet.Children?.Where(e => e.NormalizedId == 0).ToList() ?? new List<DataFieldEntity>(), key, 0)).ToList();
        }

        /// <summary>
        /// The record's rows of the sheet; row 0 or less takes every row, otherwise only the row
        /// with that index.
        /// </summary>
        public SelectContext SelectRows(DataSheetEntity sheet, IList<DataFieldEntity> columns, int key, int row = 1)
        {
            var context = CreateContext(out var select);
            var table = NewTable(sheet);
            SelectFromTable(select, table);
            // A null column list gives a select with no projection that ApplyKey still keys.
            foreach (var column in columns ?? new List<DataFieldEntity>())
            {
                select.AddToProjection(Column(column, table));
            }
            // Example: key 42 and row 3 on a detail sheet add id = @a and index = @b with values
            // 42 and 3; row 0 keeps only the id condition.
            ApplyKey(context, sheet, table, key, row);
            return context;
        }

        public SelectContext SelectRows(DataSheetEntity sheet, Predicate<DataFieldEntity> fieldFilter, out QuerySourceContext queryContext)
        {
            var context = CreateContext(out var select);
            var table = NewTable(sheet);
            SelectFromTable(select, table);
            // The sheet is passed as its own master. For a sheet of Type 0 this left-joins the
            // department and user tables onto it; for any other sheet it only reports the record
            // id column.
            queryContext = JoinSources(select, table, table, sheet);
            // A null fieldFilter keeps every field of the sheet.
            foreach (var field in sheet.Children.Where(e => fieldFilter == null || fieldFilter(e)))
            {
                select.AddToProjection(Column(field, table));
            }
            return context;
        }

        /// <summary>
        /// Rows of a detail sheet joined to the master sheet's record, so that the filling user and
        /// department of the record can be reached.
        /// </summary>
        public SelectContext SelectDetailRows(IList<DataSheetEntity> sheets, int sheetId, Predicate<DataFieldEntity> fieldFilter, out QuerySourceContext queryContext)
        {
            // First throws when no sheet has sheetId, or when no sheet of Type 0 shares its Owner.
            var sheet = sheets.First(e => e.Id == sheetId);
            var master = sheets.First(e => e.Owner == sheet.Owner && e.Type == 0);
            var context = CreateContext(out var select);
            var table = NewTable(sheet);
            SelectFromTable(select, table);
            var masterTable = table;
            // When the requested sheet is itself the master, no self-join is added and the joins
            // attach to the sheet table.
            if (master.Id != sheet.Id)
            {
                masterTable = NewTable(master);
                // Detail rows are tied to the master record through equal record id columns, each
                // resolved by SystemColumn on its own sheet.
                var join = ExpressionFactory.MakeBinary(ExpressionType.Equal, SystemColumn(master, masterTable, DefinedColumn.Id), SystemColumn(sheet, table, DefinedColumn.Id), BoolMapping);
                SelectFromTable(select, new InnerJoinExpression(masterTable, join));
            }
            // The department and user joins are made against the master table; the detail table is
            // passed only as the main table of the returned context.
            queryContext = JoinSources(select, table, masterTable, master);
            foreach (var field in sheet.Children.Where(e => fieldFilter == null || fieldFilter(e)))
            {
                select.AddToProjection(Column(field, table));
            }
            return context;
        }

        public SelectContext SelectMasterRows(DataSheetEntity sheet, ICollection<DefinedColumn> columns, int key, int row = 1)
        {
            var context = SelectMasterRows(sheet, columns);
            // SelectMasterRows adds nothing before the sheet table, so the first table is the
            // sheet's and the key conditions bind to it.
            ApplyKey(context, sheet, context.SelectExpression.Tables.First(), key, row);
            return context;
        }

        public SelectContext SelectMasterRows(DataSheetEntity sheet, ICollection<DefinedColumn> columns)
        {
            var context = CreateContext(out var select);
            var table = NewTable(sheet);
            SelectFromTable(select, table);
            foreach (var column in columns)
            {
                // A system column the sheet has no field for is still projected, under the
                // generated reserved name from SystemColumn.
                select.AddToProjection(SystemColumn(sheet, table, column));
            }
            return context;
        }

        public SelectContext SelectMasterRows(DataSheetEntity sheet, IList<DataFieldEntity> columns)
        {
            var context = CreateContext(out var select);
            var table = NewTable(sheet);
            SelectFromTable(select, table);
            foreach (var column in columns)
            {
                select.AddToProjection(Column(column, table));
            }
            return context;
        }

        /// <summary>
        /// A select of the sheet that shares the outer select's parameters, for use as a
        /// sub-query (e.g. in IN); each kept field is typed by func.
        /// </summary>
        public SelectContext SelectRows(SelectContext outer, DataSheetEntity sheet, Predicate<DataFieldEntity> predicate, Func<DataFieldEntity, RelationalTypeMapping> func)
        {
            var select = ExpressionFactory.Select((SqlExpression)null);
            // The sub-query keeps the outer dictionary, name generator and DetachParameters
            // instead of fresh ones from CreateContext. Its parameter names therefore continue the
            // outer sequence, and its values travel with the outer command.
            var context = new SelectContext(select, outer.ParameterValues, outer.ParameterNameGenerator) { DetachParameters = outer.DetachParameters };
            var table = NewTable(sheet);
            SelectFromTable(select, table);
            foreach (var field in sheet.Children.Where(e => predicate == null || predicate(e)))
            {
                // func sets each column's type mapping; when func is null the mapping is null.
                select.AddToProjection(new ExtSqlColumnExpression(field.Id, field.Column, table, field.NormalizedId, func?.Invoke(field)));
            }
            return context;
        }

        public void BuildSelectPagination(SelectContext selectContext, int limit, int? offset)
        {
            var intMapping = ExpressionFactory.FindMapping(typeof(int));
            var select = selectContext.SelectExpression;
            // OFFSET is added only when given, and before the limit; both values go in as int
            // parameters rather than literal text.
            if (offset.HasValue)
            {
                select.ApplyOffset(Parameter(selectContext, offset.Value, intMapping));
            }
            select.ApplyLimit(Parameter(selectContext, limit, intMapping));
        }

        public IEnumerable<OrderingExpression> BuildColumnOrderings(IEnumerable<DataFieldEntity> columns, TableExpressionBase table)
        {
            // true marks every ordering ascending; the columns keep the sequence given.
            return columns.Select(e => new OrderingExpression(Column(e, table), true)).ToList();
        }

        /// <summary>
        /// match LIKE 'path%' for any of the paths; null when there are none.
        /// </summary>
        public SqlExpression BuildLeftMatchPredicate(SelectContext selectContext, SqlExpression match, IEnumerable<string> paths)
        {
            var mapping = ExpressionFactory.FindMapping(typeof(string));
            // Null or empty paths are skipped, and each remaining path gets its own string
            // parameter with % appended. For example, paths 01 and 0102 give match LIKE @a OR
            // match LIKE @b with the values 01% and 0102%.
            var likes = paths?.Where(e => !string.IsNullOrEmpty(e))
                .Select(e => (SqlExpression)ExpressionFactory.Like(match, Parameter(selectContext, e + "%", mapping)))
                .ToList();
            // If no path is usable, the result is null rather than a false condition, so a caller
            // combining it through BuildLogicPredicate drops it.
            return likes == null || !likes.Any() ? null : BuildLogicPredicate(likes, false);
        }

        public SqlExpression BuildRangeLimitPredicate(SelectContext selectContext, SqlExpression match, IReadOnlyCollection<int> limit)
        {
            if (limit == null || !limit.Any())
            {
                // An empty or null limit yields a condition no row meets, so an empty range
                // selects nothing instead of lifting the restriction.
                return ExpressionFactory.Fragment("1 = 0");
            }
            // The ids are written as one list constant with int mapping, not as separate
            // parameters through Parameter.
            return ExpressionFactory.In(match, ExpressionFactory.Constant(limit.ToList(), ExpressionFactory.FindMapping(typeof(int))), false);
        }

        public SqlExpression BuildLogicPredicate(IEnumerable<SqlExpression> expressions, bool and)
        {
            SqlExpression result = null;
            // Folds from the left while skipping nulls: a, null, b, c with and true gives ((a AND
            // b) AND c). A single expression comes back unchanged, and an empty or all-null input
            // gives null.
            foreach (var expression in expressions.Where(e => e != null))
            {
                result = result == null ? expression : ExpressionFactory.MakeBinary(and ? ExpressionType.AndAlso : ExpressionType.OrElse, result, expression, BoolMapping);
            }
            return result;
        }

        /// <summary>
        /// The record is not locked: its lock column is null or unset.
        /// </summary>
        public SqlExpression BuildUnlockPredicate(SelectContext selectContext, DataSheetEntity sheet)
        {
            // The lock field's base type picks the unset value: 7, which ClrTypeOf reads as bool,
            // compares with false; any other type, or no field, compares with 0.
            var field = sheet.Children?.FirstOrDefault(e => e.NormalizedId == (int)DefinedColumn.Lock);
            // FindTable looks through joins for the sheet's table, so the condition can target a
            // joined sheet.
            var table = FindTable(selectContext.SelectExpression, sheet.Id);
            var column = SystemColumn(sheet, table, DefinedColumn.Lock);
            var unset = field?.BaseType == 7
                ? ExpressionFactory.Constant(false, BoolMapping)
                : ExpressionFactory.Constant(0, ExpressionFactory.FindMapping(typeof(int)));
            return ExpressionFactory.MakeBinary(ExpressionType.OrElse,
                ExpressionFactory.IsNull(column),
                ExpressionFactory.MakeBinary(ExpressionType.Equal, column, unset, BoolMapping), BoolMapping);
        }

        public IEnumerable<SqlExpression> BuildExpressions(IEnumerable<string> fragments, bool requiresBrackets = false)
        {
            // Text goes into the SQL as written, with no parameters; the bracketed form keeps an
            // OR inside a fragment from mixing with neighbouring conditions.
            return fragments.Select(e => (SqlExpression)ExpressionFactory.Fragment(requiresBrackets ? "(" + e + ")" : e)).ToList();
        }

        /// <summary>
        /// One condition per parameter: the field (by id, else by name) compared with the value,
        /// typed by typeMapping[field id] or by the field's base type.
        /// </summary>
        public IEnumerable<SqlExpression> BuildPredicate(SelectContext selectContext, DataSheetEntity sheet, IReadOnlyList<PredicateParam> predicates, IReadOnlyDictionary<int, RelationalTypeMapping> typeMapping)
        {
            var result = new List<SqlExpression>();
            var table = FindTable(selectContext.SelectExpression, sheet.Id);
            foreach (var predicate in predicates ?? Array.Empty<PredicateParam>())
            {
                // A predicate with an Identifier is matched by id first; if that finds nothing, it
                // is matched by case-insensitive name against Expression.
                var field = sheet.Children.FirstOrDefault(e => predicate.Identifier.HasValue && e.Id == predicate.Identifier.Value)
                    ?? sheet.Children.FirstOrDefault(e => string.Equals(e.Name, predicate.Expression, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                {
                    // Predicates that name no field of the sheet are dropped silently.
                    continue;
                }
                RelationalTypeMapping mapping = null;
                // An entry in typeMapping for the field id wins over the mapping of the CLR type
                // derived from BaseType.
                typeMapping?.TryGetValue(field.Id, out mapping);
                mapping ??= ExpressionFactory.FindMapping(ClrTypeOf(field));
                var expression = BuildComparison(selectContext, Column(field, table), predicate, mapping);
                // BuildComparison returns null when the value cannot be used, and such predicates
                // add no condition.
                if (expression != null)
                {
                    result.Add(expression);
                }
            }
            return result;
        }

        public IEnumerable<SqlExpression> BuildLikePredicate(SelectContext selectContext, IReadOnlyCollection<DataFieldEntity> limit, PredicateParam like)
        {
            var mapping = ExpressionFactory.FindMapping(typeof(string));
            var result = new List<SqlExpression>();
            // A null parameter or an empty value yields no conditions at all.
            if (string.IsNullOrEmpty(like?.Value))
            {
                return result;
            }
            foreach (var field in limit)
            {
                // Each field's table is found by the sheet id in Owner, so the fields can lie in
                // different tables of the select.
                var table = FindTable(selectContext.SelectExpression, field.Owner);
                // Non-text columns are converted to string so that LIKE applies to numbers and
                // dates alike.
                var column = ClrTypeOf(field) == typeof(string) ? (SqlExpression)Column(field, table) : ExpressionFactory.Convert(Column(field, table), typeof(string), mapping);
                // The value is wrapped in % on both sides, and each field gets its own parameter
                // holding the same text.
                result.Add(ExpressionFactory.Like(column, Parameter(selectContext, "%" + like.Value + "%", mapping)));
            }
            return result;
        }

        /// <summary>
        /// COUNT(*) over the same tables and predicate, sharing the parameters.
        /// </summary>
        public SelectContext BuildSelectCount(SelectContext selectContext)
        {
            var source = selectContext.SelectExpression;
            var count = ExpressionFactory.Select((SqlExpression)null);
            // The same table and join instances are reused in the same order, together with the
            // source predicate; the projection, orderings, limit and offset are not carried over.
            foreach (var table in source.Tables)
            {
                SelectFromTable(count, table);
            }
            if (source.Predicate != null)
            {
                count.ApplyPredicate(source.Predicate);
            }
            count.AddToProjection(ExpressionFactory.Function("COUNT", new[] { ExpressionFactory.Fragment("*") }, typeof(int), ExpressionFactory.FindMapping(typeof(int))));
            // Sharing ParameterValues and the generator lets the copied predicate resolve its
            // parameters and keeps new names distinct from the source's.
            return new SelectContext(count, selectContext.ParameterValues, selectContext.ParameterNameGenerator) { DetachParameters = selectContext.DetachParameters };
        }

        /// <summary>
        /// Turns each fragment into SQL: "[sheet].[field]" becomes alias.column through the two
        /// converters and the system variables become parameters of the current user.
        /// </summary>
        public IEnumerable<SqlExpression> BuildExpressions(SelectContext selectContext, IEnumerable<string> fragments, Func<string, string> tableName, Func<string, string> fieldName, IUserContextAccessor accessor, IDbContextProvider contextProvider, bool requiresBrackets = true)
        {
            var helper = contextProvider.RuntimeSqlGenerationHelper;
            var result = new List<SqlExpression>();
            foreach (var fragment in fragments)
            {
                // Each [sheet].[field] reference is replaced by the names from tableName and
                // fieldName, each delimited by the provider helper and joined by a dot. For
                // example, "[Orders].[Amount] > 0" becomes the delimited tableName("Orders"), a
                // dot, and the delimited fieldName("Amount"), followed by > 0. A null fragment is
                // treated as empty.
                var text = FieldReference.Replace(fragment ?? string.Empty, m =>
                    helper.DelimitIdentifier(tableName(m.Groups["tn"].Value)) + "." + helper.DelimitIdentifier(fieldName(m.Groups["fn"].Value)));
                var sb = new StringBuilder(text);
                _translator.TranslateSystemSymbol(sb);
                // Runs after the translator and before placeholder substitution, because it finds
                // the system variables in their @sN form.
                AddSystemParameters(selectContext, sb.ToString(), accessor?.UserContext, helper);
                // Each @sN becomes the provider's placeholder for parameter sN; \b stops a match
                // when a word character follows the digits.
                text = Regex.Replace(sb.ToString(), @"@(s\d+)\b", m => helper.GenerateParameterNamePlaceholder(m.Groups[1].Value));
                // requiresBrackets defaults to true in this overload, unlike the plain-text
                // overload.
                result.Add(ExpressionFactory.Fragment(requiresBrackets ? "(" + text + ")" : text));
            }
            return result;
        }

        public SelectContext SelectLinkRows(DataSheetEntity sheet, IList<DataFieldEntity> columns, out QuerySourceContext queryContext)
        {
            var context = CreateContext(out var select);
            var table = NewTable(sheet);
            SelectFromTable(select, table);
            // Same join setup as SelectRows with a field filter, but it projects exactly the given
            // columns in their order.
            queryContext = JoinSources(select, table, table, sheet);
            foreach (var column in columns)
            {
                select.AddToProjection(Column(column, table));
            }
            return context;
        }

        /// <summary>
        /// The source fields (keys of the pairs) of the record's detail sheet picked by index, in
        /// pair order.
        /// </summary>
        public SelectContext SelectLinkDetailRows(IList<DataSheetEntity> sheets, List<KeyValuePair<DataFieldEntity, DataFieldEntity>> columns, int key, int index)
        {
            // The owner is the Owner of the first pair's source field, or 0 when columns is empty.
            var owner = columns.Select(e => e.Key.Owner).FirstOrDefault();
            // Candidates are sheets whose Type is not 0, limited to the owner sheet when one is
            // known.
            var candidates = sheets.Where(e => e.Type != 0 && (owner == 0 || e.Id == owner)).ToList();
            // An index out of range falls back to the first candidate, and then to the first
            // sheet, which throws when sheets is empty. For example, index 2 with two candidates
            // takes candidates[0].
            var sheet = candidates.Count > index && index >= 0 ? candidates[index] : candidates.FirstOrDefault() ?? sheets.First();
            var context = CreateContext(out var select);
            var table = NewTable(sheet);
            SelectFromTable(select, table);
            foreach (var pair in columns)
            {
                select.AddToProjection(Column(pair.Key, table));
            }
            // Row 0 keeps every row of the record on the chosen sheet.
            ApplyKey(context, sheet, table, key, 0);
            return context;
        }

        public void SelectProjection(SelectExpression select, SelectExpression alias)
        {
            foreach (var projection in alias.Projection)
            {
                // Each projection of the inner select becomes a column that refers to it by the
                // projection alias and keeps its type mapping; id and NormalizedId are 0 because
                // these columns belong to no field.
                select.AddToProjection(new ExtSqlColumnExpression(0, projection.Alias, alias, 0, projection.Expression.TypeMapping));
            }
        }

        /// <summary>
        /// Tables is exposed read-only, so it is cast in order to append; the order of calls is the
        /// order in which tables and joins appear in the FROM clause.
        /// </summary>
        public void SelectFromTable(SelectExpression select, TableExpressionBase table)
        {
            ((ICollection<TableExpressionBase>)select.Tables).Add(table);
        }

        private SelectContext CreateContext(out SelectExpression select)
        {
            // Select with a null projection gives an empty select. Each context starts with its
            // own empty parameter dictionary and a new name generator, so parameter names begin
            // afresh per query.
            select = ExpressionFactory.Select((SqlExpression)null);
            var generator = _provider.Context.GetService<INameGeneratorFactory>().CreateParameterNameGenerator();
            return new SelectContext(select, new Dictionary<string, object>(), generator);
        }

        private ExtSqlTableExpression NewTable(DataSheetEntity sheet)
        {
            // Post-increment: the first table gets t0, the next t1, and so on.
            return new ExtSqlTableExpression(sheet.Id, sheet.TableName, "t" + _aliasCounter++);
        }

        private static ExtSqlColumnExpression Column(DataFieldEntity field, TableExpressionBase table)
        {
            // The column name comes from field.Column, and NormalizedId is carried along with it.
            return new ExtSqlColumnExpression(field.Id, field.Column, table, field.NormalizedId);
        }

        /// <summary>
        /// The sheet's field of the system column, else the reserved column every sheet table
        /// carries under its generated name (field id = -column, as the storage service uses).
        /// </summary>
        private ExtSqlColumnExpression SystemColumn(DataSheetEntity sheet, TableExpressionBase table, DefinedColumn column)
        {
            // A field whose NormalizedId equals the column's number takes precedence over the
            // reserved name.
            var field = sheet.Children?.FirstOrDefault(e => e.NormalizedId == (int)column);
            if (field != null)
            {
                return Column(field, table);
            }
            var names = _provider.Context.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            // The fallback column is always built, so every caller of SystemColumn gets a column.
            return new ExtSqlColumnExpression(-(int)column, names.GenerateNormalizedColumnName(column), table, (int)column);
        }

        private static TableExpressionBase FindTable(SelectExpression select, int sheetId)
        {
            foreach (var table in select.Tables)
            {
                // Joins are unwrapped, so a sheet table added through a join is found too.
                var inner = table is JoinExpressionBase join ? join.Table : table;
                if (inner is ExtSqlTableExpression ext && ext.TableId == sheetId)
                {
                    return ext;
                }
            }
            // If no table has that sheet id, the first table is used, unwrapped if it is a join,
            // or null for a select without tables.
            return select.Tables.FirstOrDefault() is JoinExpressionBase j ? j.Table : select.Tables.FirstOrDefault();
        }

        /// <summary>
        /// record id = key, and, on a detail sheet, row index = row when row is positive.
        /// </summary>
        private void ApplyKey(SelectContext context, DataSheetEntity sheet, TableExpressionBase table, int key, int row)
        {
            var intMapping = ExpressionFactory.FindMapping(typeof(int));
            var rid = SystemColumn(sheet, table, DefinedColumn.Id);
            if (rid != null)
            {
                // Keys the record; a later ApplyPredicate on the same select is combined with this
                // one by AND.
                context.SelectExpression.ApplyPredicate(ExpressionFactory.MakeBinary(ExpressionType.Equal, rid, Parameter(context, key, intMapping), BoolMapping));
            }
            // Only sheets whose Type is not 0 are filtered by row index, and only for a positive
            // row, so row 0 or less returns every row of the record.
            if (row > 0 && sheet.Type != 0)
            {
                var index = SystemColumn(sheet, table, DefinedColumn.Index);
                context.SelectExpression.ApplyPredicate(ExpressionFactory.MakeBinary(ExpressionType.Equal, index, Parameter(context, row, intMapping), BoolMapping));
            }
        }

        /// <summary>
        /// Left joins the department and the filling and modifying users of the master table.
        /// </summary>
        private QuerySourceContext JoinSources(SelectExpression select, TableExpressionBase main, TableExpressionBase masterTable, DataSheetEntity master)
        {
            // For a master whose Type is not 0, only the record id column is reported and nothing
            // is joined, leaving the department, user, name and date members unset.
            if (master.Type != 0)
            {
                return new QuerySourceContext(main, null, SystemColumn(master, masterTable, DefinedColumn.Id), null, null);
            }
            var deptType = DeptEntityType;
            var userType = UserEntityType;
            // Aliases come from the shared counter with d and u prefixes; both user joins read the
            // same table under distinct aliases.
            var deptTable = new ExtSqlTableExpression(0, deptType.GetTableName(), "d" + _aliasCounter++);
            var fillUserTable = new ExtSqlTableExpression(0, userType.GetTableName(), "u" + _aliasCounter++);
            var modUserTable = new ExtSqlTableExpression(0, userType.GetTableName(), "u" + _aliasCounter++);
            // Column names are read from the EF model, so they follow the entity mapping.
            var deptId = deptType.FindProperty(nameof(DepartmentEntity.Id)).GetColumnName();
            var deptName = deptType.FindProperty(nameof(DepartmentEntity.Name)).GetColumnName();
            var userId = userType.FindProperty(nameof(UserEntity.Id)).GetColumnName();
            var userName = userType.FindProperty(nameof(UserEntity.Name)).GetColumnName();

            var rid = SystemColumn(master, masterTable, DefinedColumn.Id);
            var fillUid = SystemColumn(master, masterTable, DefinedColumn.FillUid);
            var fillOid = SystemColumn(master, masterTable, DefinedColumn.FillOid);
            var modUid = SystemColumn(master, masterTable, DefinedColumn.ModUid);

            // Joins are appended in the order department, filling user, modifying user; each is a
            // left join, so records without a match still appear.
            if (fillOid != null)
            {
                SelectFromTable(select, new LeftJoinExpression(deptTable, ExpressionFactory.MakeBinary(ExpressionType.Equal, new ExtSqlColumnExpression(0, deptId, deptTable), fillOid, BoolMapping)));
            }
            if (fillUid != null)
            {
                SelectFromTable(select, new LeftJoinExpression(fillUserTable, ExpressionFactory.MakeBinary(ExpressionType.Equal, new ExtSqlColumnExpression(0, userId, fillUserTable), fillUid, BoolMapping)));
            }
            if (modUid != null)
            {
                SelectFromTable(select, new LeftJoinExpression(modUserTable, ExpressionFactory.MakeBinary(ExpressionType.Equal, new ExtSqlColumnExpression(0, userId, modUserTable), modUid, BoolMapping)));
            }
            var stringMapping = ExpressionFactory.FindMapping(typeof(string));
            // The name columns refer to the joined aliases and carry string mapping, so they can
            // be projected or compared like sheet fields.
            return new QuerySourceContext(main, deptTable, rid, fillUid, fillOid, fillUid != null ? fillUserTable : null, modUid != null ? modUserTable : null)
            {
                FillDate = SystemColumn(master, masterTable, DefinedColumn.FiilDate),
                ModifyDate = SystemColumn(master, masterTable, DefinedColumn.ModDate),
                FillUserName = fillUid != null ? new ExtSqlColumnExpression(0, userName, fillUserTable, 0, stringMapping) : null,
                FillDeptName = fillOid != null ? new ExtSqlColumnExpression(0, deptName, deptTable, 0, stringMapping) : null,
                ModifyUserName = modUid != null ? new ExtSqlColumnExpression(0, userName, modUserTable, 0, stringMapping) : null,
            };
        }

        private ExtSqlParameterExpression Parameter(SelectContext context, object value, RelationalTypeMapping mapping)
        {
            // Names come from the context's generator, so contexts sharing it get distinct names;
            // the value is stored under that name before the expression that refers to it is
            // returned.
            var name = context.ParameterNameGenerator.GenerateNext();
            ((IDictionary<string, object>)context.ParameterValues)[name] = value;
            return new ExtSqlParameterExpression(name, mapping);
        }

        private void AddSystemParameters(SelectContext context, string text, UserContext user, ISqlGenerationHelper helper)
        {
            // Values are read once per call: s8 is the local date and s9 the local date and time
            // at build time, fixed when the SQL is built rather than when it runs.
            var values = new Dictionary<string, object>
            {
                ["s1"] = user?.Id,
                ["s2"] = user?.Name,
                ["s3"] = user?.LoginName,
                ["s4"] = user?.Roles,
                ["s5"] = user?.DeptName,
                ["s6"] = user?.DeptCode,
                ["s7"] = user?.DeptName,
                ["s8"] = DateTime.Now.Date,
                ["s9"] = DateTime.Now,
                ["s10"] = user?.Ip,
                ["s11"] = user?.UnitName,
                ["s12"] = user?.UnitCode,
            };
            foreach (var kv in values)
            {
                // A key is added only when the text refers to it as @sN not followed by a word
                // character, and only if it is not yet present; across fragments, the first
                // fragment to use a key sets its value.
                if (Regex.IsMatch(text, "@" + kv.Key + @"\b") && !context.ParameterValues.ContainsKey(kv.Key))
                {
                    ((IDictionary<string, object>)context.ParameterValues)[kv.Key] = kv.Value ?? (object)DBNull.Value;
                    // A null value is stored as DBNull and mapped as a string.
                    var type = kv.Value?.GetType() ?? typeof(string);
                    context.DetachParameters.Add(new ExtSqlParameterExpression(kv.Key, ExpressionFactory.FindMapping(type), true));
                }
            }
        }

        private SqlExpression BuildComparison(SelectContext context, SqlExpression column, PredicateParam predicate, RelationalTypeMapping mapping)
        {
            var stringMapping = ExpressionFactory.FindMapping(typeof(string));
            var clrType = mapping?.ClrType ?? typeof(string);
            // Compare parameterizes the value with the field's mapping; AsText converts non-string
            // columns for the LIKE cases.
            SqlExpression Compare(ExpressionType type, object value) => ExpressionFactory.MakeBinary(type, column, Parameter(context, value, mapping), BoolMapping);
            SqlExpression AsText() => clrType == typeof(string) ? column : ExpressionFactory.Convert(column, typeof(string), stringMapping);

            switch (predicate.Operation)
            {
                case PredicateOperation.Like:
                case PredicateOperation.Attachment:
                    return ExpressionFactory.Like(AsText(), Parameter(context, "%" + predicate.Value + "%", stringMapping));
                case PredicateOperation.LikeAny:
                    // The value is split on spaces and commas, and each piece gives an OR'ed LIKE,
                    // so "a b,c" gives three; no pieces yields null.
                    return BuildLogicPredicate((predicate.Value ?? string.Empty).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(e => (SqlExpression)ExpressionFactory.Like(AsText(), Parameter(context, "%" + e + "%", stringMapping))).ToList(), false);
                case PredicateOperation.Contain:
                    // Comma-separated values are trimmed and converted to the field type,
                    // unconvertible ones are dropped, and the rest are OR'ed as equalities, e.g.
                    // "1, x, 3" on an int field gives = 1 OR = 3.
                    return BuildLogicPredicate((predicate.Value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(e => ConvertValue(e.Trim(), clrType)).Where(e => e != null)
                        .Select(e => Compare(ExpressionType.Equal, e)).ToList(), false);
                case PredicateOperation.YearEqual:
                case PredicateOperation.MonthEqual:
                case PredicateOperation.DayEqual:
                case PredicateOperation.HourEqual:
                case PredicateOperation.MinuteEqual:
                case PredicateOperation.SecondEqual:
                    {
                        // An unparseable date yields null, so the predicate adds no condition.
                        if (!(ConvertValue(predicate.Value, typeof(DateTime)) is DateTime date))
                        {
                            return null;
                        }
                        var (start, end) = Period(date, predicate.Operation);
                        var dateMapping = ExpressionFactory.FindMapping(typeof(DateTime));
                        // The half-open range start <= column < end matches every instant in the
                        // period without extracting date parts from the column.
                        return ExpressionFactory.MakeBinary(ExpressionType.AndAlso,
                            ExpressionFactory.MakeBinary(ExpressionType.GreaterThanOrEqual, column, Parameter(context, start, dateMapping), BoolMapping),
                            ExpressionFactory.MakeBinary(ExpressionType.LessThan, column, Parameter(context, end, dateMapping), BoolMapping), BoolMapping);
                    }
            }

            var value = ConvertValue(predicate.Value, clrType);
            // The value is null for a null input, for a blank input on a non-string type, or after
            // a failed conversion. Equal then tests IS NULL, NotEqual tests IS NOT NULL, and any
            // other operation gives null.
            if (value == null)
            {
                return predicate.Operation == PredicateOperation.NotEqual ? ExpressionFactory.IsNotNull(column) : predicate.Operation == PredicateOperation.Equal ? ExpressionFactory.IsNull(column) : null;
            }
            // Unknown operations fall back to equality; After and Before are the same comparisons
            // as Greater and Less.
            return predicate.Operation switch
            {
                PredicateOperation.Equal => Compare(ExpressionType.Equal, value),
                PredicateOperation.NotEqual => Compare(ExpressionType.NotEqual, value),
                PredicateOperation.Greater => Compare(ExpressionType.GreaterThan, value),
                PredicateOperation.After => Compare(ExpressionType.GreaterThan, value),
                PredicateOperation.GreaterEqual => Compare(ExpressionType.GreaterThanOrEqual, value),
                PredicateOperation.NotLess => Compare(ExpressionType.GreaterThanOrEqual, value),
                PredicateOperation.Less => Compare(ExpressionType.LessThan, value),
                PredicateOperation.Before => Compare(ExpressionType.LessThan, value),
                PredicateOperation.LessEqual => Compare(ExpressionType.LessThanOrEqual, value),
                PredicateOperation.NotGreater => Compare(ExpressionType.LessThanOrEqual, value),
                _ => Compare(ExpressionType.Equal, value),
            };
        }

        private static (DateTime, DateTime) Period(DateTime date, PredicateOperation operation)
        {
            // Truncates the date to the start of the period and adds one unit. For example,
            // MonthEqual at 14:30 on the 17th gives midnight on the 1st of that month up to the
            // 1st of the next; the default arm covers SecondEqual and drops fractions of a second.
            return operation switch
            {
                PredicateOperation.YearEqual => (new DateTime(date.Year, 1, 1), new DateTime(date.Year, 1, 1).AddYears(1)),
                PredicateOperation.MonthEqual => (new DateTime(date.Year, date.Month, 1), new DateTime(date.Year, date.Month, 1).AddMonths(1)),
                PredicateOperation.DayEqual => (date.Date, date.Date.AddDays(1)),
                PredicateOperation.HourEqual => (date.Date.AddHours(date.Hour), date.Date.AddHours(date.Hour + 1)),
                PredicateOperation.MinuteEqual => (new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0), new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0).AddMinutes(1)),
                _ => (new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second), new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second).AddSeconds(1)),
            };
        }

        private static object ConvertValue(string value, Type type)
        {
            // A null value stays null for every type.
            if (value == null)
            {
                return null;
            }
            // Nullable types are unwrapped, so int? converts like int.
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
            {
                return value;
            }
            try
            {
                if (type == typeof(bool))
                {
                    // Bool never yields null: "1" or "true" in any case gives true, and everything
                    // else, including "0" and unreadable text, gives false.
                    return value == "1" || bool.TryParse(value, out var b) && b;
                }
                // Blank text gives null for non-string types; parsing uses the invariant culture,
                // so "1.5" converts to 1.5 whatever the server culture, and a failed parse returns
                // null through the catch.
                return string.IsNullOrWhiteSpace(value) ? null : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The CLR type of a field's base type: 2 int, 3 decimal, 4 date and time, 7 bool, others
        /// text.
        /// </summary>
        private static Type ClrTypeOf(DataFieldEntity field)
        {
            return field.BaseType switch
            {
                2 => typeof(int),
                3 => typeof(decimal),
                4 => typeof(DateTime),
                7 => typeof(bool),
                _ => typeof(string),
            };
        }
    }
}
