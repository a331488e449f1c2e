/*
 * Helpers for the view repository, sharing its database context and SQL expression builder. Query
 * results are renamed column by column, using each projection's position as the DataTable ordinal,
 * and view column types are inferred from the CLR types in a result schema. Renaming a sheet or
 * field rewrites the textual "$Sheet.Field" references in other sheets' Var. First the reference
 * index is built for the affected templates. Then the rename passes load, edit and mark the
 * referring sheets, and the caller saves. Advanced filters become predicates on a select
 * expression, and provider-specific catalog queries describe a table's columns.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Antlr4.Runtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Zennemex.Renvevio.Sql;
using System.Data;
using Microsoft.EntityFrameworkCore.Metadata;
using Zennemex.Renvevio.Sql.Parser;
using RenvevioDataTable = System.Data.DataTable;

namespace Renvevio.Repository
{
    internal partial class ViewRepository : RepositoryBase, IViewRepository
    {
        #region Table Converter
        /// <summary>
        /// The converter is built once from a projection list and can then rename any table whose
        /// column ordinals follow that projection order.
        /// </summary>
        private static ITableConverter CreateDataConverter(
            IReadOnlyList<SqlExpression> projects,
            IReadOnlyDictionary<int, string> mapping)
        {
            return new TableConverter(projects, mapping);
        }

        /// <summary>
        /// Renames result columns by position: only projections that are ExtSqlColumnExpression and
        /// whose ColumnId appears in the mapping get a new name. Every other column keeps the name
        /// the query gave it.
        /// </summary>
        private class TableConverter : ITableConverter
        {
            /// <summary>
            /// Keyed by projection index, which equals the DataColumn.Ordinal of the matching
            /// result column.
            /// </summary>
            private readonly IDictionary<int, string> _nameMapping;

            public TableConverter(
                IReadOnlyList<SqlExpression> projects,
                IReadOnlyDictionary<int, string> mapping)
            {
                var nameMapping = new Dictionary<int, string>();
                for (var i = 0; i < projects.Count; i++)
                {
                    // Projections of any other expression kind yield null here and are left
                    // unnamed.
                    var expression = projects[i] as ExtSqlColumnExpression;
                    if (expression != null && mapping.TryGetValue(expression.ColumnId, out var temp))
                    {
                        // An empty mapped name asks for the default one: with mapping {7: ""} and
                        // a projection at index 2 whose ColumnId is 7, index 2 gets
                        // GetOutputName's result.
                        if (string.IsNullOrEmpty(temp))
                        {
                            nameMapping[i] = GetOutputName(expression);
                        }
                        else
                        {
                            nameMapping[i] = temp;
                        }
                    }
                }

                _nameMapping = nameMapping;
            }

            /// <summary>
            /// Mutates the given table in place and returns that same instance. Ordinals beyond the
            /// projection count have no entry and keep their names. DataColumnCollection rejects a
            /// name already used by another column of the table.
            /// </summary>
            public object Convert(RenvevioDataTable table)
            {
                foreach (DataColumn dataColumn in table.Columns)
                {
                    if (_nameMapping.TryGetValue(dataColumn.Ordinal, out var name))
                    {
                        dataColumn.ColumnName = name;
                    }
                }

                return table;
            }

            private static string GetOutputName(ExtSqlColumnExpression expression)
            {
                // Predefined columns are matched by NormalizedId and get fixed names. Every other
                // column falls back to its ColumnId, so ColumnId 42 becomes "f_42".
                return expression.NormalizedId switch
                {
                    (int)DefinedColumn.Id => "rid",
                    (int)DefinedColumn.Index => "index",
                    (int)DefinedColumn.RIndex => "row",
                    (int)DefinedColumn.CIndex => "col",
                    (int)DefinedColumn.FillUid => "userName",
                    (int)DefinedColumn.FiilDate => "fillDate",
                    (int)DefinedColumn.FillOid => "dept_name",
                    (int)DefinedColumn.ModUid => "lastModUser",
                    (int)DefinedColumn.ModDate => "lastModDate",
                    (int)DefinedColumn.Tag => "tag",
                    (int)DefinedColumn.Lock => "lockState",
                    (int)DefinedColumn.State => "reportStatus",
                    (int)DefinedColumn.Workflow => "inWorkflow",
                    (int)DefinedColumn.StringTag => "workflowStatus",
                    _ => "f_" + expression.ColumnId
                };
            }
        }
        #endregion

        #region Field Type Mapping
        /// <summary>
        /// A non-null dataTable takes precedence over entity.DataTable. Each live column is looked
        /// up by name in the schema, and its Type is set from the factory registered in _lazyHandle
        /// for that DataColumn's CLR type.
        /// </summary>
        private void TransformFieldTypeFromSchema(ViewCombineEntity entity, DataTable dataTable)
        {
            var table = dataTable ?? entity.DataTable;

            // Nothing to infer without a schema with columns or without view columns.
            if (table == null || table.Columns.Count <= 0 || entity.Columns.Count == 0)
                return;

            foreach (var column in entity.Columns.Where(e => e.RowState != RowState.Deleted))
            {
                if (string.IsNullOrEmpty(column.Column))
                    continue;

                // The DataColumnCollection name indexer yields null when no column has that name,
                // and the null check below then skips it.
                var dataColumn = table.Columns[column.Column];

                // Columns whose CLR type has no factory, or a null one, keep their current Type.
                if (dataColumn != null && _lazyHandle.Value.TryGetValue(dataColumn.DataType, out var func) && func != null)
                {
                    column.Type = func.Invoke();
                }
            }
        }
        #endregion

        #region Replace View Field Name
        // Expressions keep sheets and fields by id; only a sheet's Var names them as text, in the
        // form "$Sheet." and "$Sheet.Field".
        private static readonly System.Text.RegularExpressions.Regex VarReference =
            new System.Text.RegularExpressions.Regex(@"\$(\w+)\.", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Builds template id -&gt; sheet name referenced in Var -&gt; ids of the template's sheets
        /// whose Var references it. Every template of the changes gets an entry.
        /// </summary>
        private async Task<Dictionary<int, Dictionary<string, List<int>>>> GetChangeRefernceInfo(IReadOnlyList<NameChangeInfo> list)
        {
            var result = new Dictionary<int, Dictionary<string, List<int>>>();
            // Non-positive template ids are ignored and duplicates collapse, so each template is
            // queried once and Add below never meets a repeated key.
            foreach (var templateId in list.Select(e => e.TemplateId).Where(e => e > 0).Distinct())
            {
                // Only Id and Var are read, untracked. ReplaceVarAsync loads full tracked entities
                // later when a rewrite is needed.
                var sheets = await CurrentContext.Set<DataSheetEntity>().AsNoTracking()
                    .Where(e => e.Owner == templateId && e.Var != null)
                    .Select(e => new DataSheetEntity { Id = e.Id, Var = e.Var }).ToListAsync();
                // Case-insensitive keys match the IgnoreCase replacement, so "$Sales." and
                // "$sales." share one entry.
                var names = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
                foreach (var sheet in sheets)
                {
                    // For Var "$Sales.Amount + $sales.Tax", both matches hit the key "Sales", and
                    // the Contains check keeps the sheet id listed once.
                    foreach (System.Text.RegularExpressions.Match match in VarReference.Matches(sheet.Var))
                    {
                        if (!names.TryGetValue(match.Groups[1].Value, out var identifiers))
                        {
                            names.Add(match.Groups[1].Value, identifiers = new List<int>());
                        }
                        if (!identifiers.Contains(sheet.Id))
                        {
                            identifiers.Add(sheet.Id);
                        }
                    }
                }
                result.Add(templateId, names);
            }

            return result;
        }

        /// <summary>
        /// Rewrites "$Old." as "$New." in the Var of the sheets that reference the renamed sheet.
        /// Only marks the Var as modified; the caller saves.
        /// </summary>
        private async Task ReplaceDataSheetNameReference(
            IReadOnlyList<NameChangeInfo> changes,
            Dictionary<int, Dictionary<string, List<int>>> changeDictionary)
        {
            // Changes are applied in order. Because ReplaceVarAsync queries with tracking, a sheet
            // already edited by an earlier change comes back as the same tracked instance, with
            // its edited Var.
            foreach (var change in changes)
            {
                if (changeDictionary.TryGetValue(change.TemplateId, out var names) && names.TryGetValue(change.OldName, out var identifiers))
                {
                    // Only the name between "$" and "." is replaced. Renaming Sales to Revenue
                    // turns "$Sales.Amount" into "$Revenue.Amount", but "$SalesX." and "$XSales."
                    // are untouched, because the lookarounds demand "$" directly before the name
                    // and "." directly after it.
                    var pattern = $@"(?<=\$){System.Text.RegularExpressions.Regex.Escape(change.OldName)}(?=\.)";
                    await ReplaceVarAsync(identifiers, pattern, change.NewName);
                }
            }
        }

        /// <summary>
        /// Rewrites "$Sheet.Old" as "$Sheet.New" in the Var of the sheets that reference the
        /// renamed field's sheet, Sheet being the change's SheetName.
        /// </summary>
        private async Task ReplaceDataFieldNameReference(
            IReadOnlyList<NameChangeInfo> changes,
            Dictionary<int, Dictionary<string, List<int>>> changeDictionary)
        {
            foreach (var change in changes)
            {
                // The index is keyed by referenced sheet name, so a field change without SheetName
                // cannot find its referrers.
                if (!string.IsNullOrEmpty(change.SheetName)
                    && changeDictionary.TryGetValue(change.TemplateId, out var names) && names.TryGetValue(change.SheetName, out var identifiers))
                {
                    // The lookbehind pins the sheet prefix and the negative lookahead stops
                    // partial matches. Renaming Amount to Total in "$Sales.Amount +
                    // $Sales.Amount2" gives "$Sales.Total + $Sales.Amount2".
                    var pattern = $@"(?<=\${System.Text.RegularExpressions.Regex.Escape(change.SheetName)}\.){System.Text.RegularExpressions.Regex.Escape(change.OldName)}(?!\w)";
                    await ReplaceVarAsync(identifiers, pattern, change.NewName);
                }
            }
        }

        /// <summary>
        /// The identifiers come from the index, so the sheets they name had a non-null Var when the
        /// index was built. Matching ignores case, in line with the index keys.
        /// </summary>
        private async Task ReplaceVarAsync(List<int> identifiers, string pattern, string replacement)
        {
            var sheets = await CurrentContext.Set<DataSheetEntity>().Where(e => identifiers.Contains(e.Id)).ToListAsync();
            foreach (var sheet in sheets)
            {
                var value = System.Text.RegularExpressions.Regex.Replace(sheet.Var ?? string.Empty, pattern, replacement ?? string.Empty,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Only sheets whose text actually changed are marked, so sheets that merely list
                // the name in another position are not written.
                if (value != sheet.Var)
                {
                    sheet.Var = value;
                    // Sheet properties raise no change notices, so the change is marked here.
                    CurrentContext.Entry(sheet).Property(e => e.Var).IsModified = true;
                }
            }
        }
        #endregion
        #region Data Check Reference
        /// <summary>
        /// A combo specification counts as a referrer through its value field, its sort field or
        /// its reference list. An empty result means no referrer was found.
        /// </summary>
        private async Task<string> CheckReferenceInComboSpecification(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Wrapping the id in commas keeps id 5 from matching ",15," or ",51,", which relies on
            // the list also starting and ending with a comma.
            var name = await CheckReferenceInSpecification<DataSpecComboEntity>(e => e.ValueFieldId == field.Id || e.SortFieldId == field.Id || e.ReferenceFields.Contains($",{field.Id},"), e => e.Name);
            return name ?? "";
        }

        private async Task<string> CheckReferenceInListSpecification(DataSheetEntity sheet, DataFieldEntity field)
        {
            var name = await CheckReferenceInSpecification<DataSpecListEntity>(e => e.ReferenceFields.Contains($",{field.Id},"), e => e.Name);
            return name ?? "";
        }

        private async Task<string> CheckReferenceInQueryFormula(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Query formulas may have no reference list, so null lists are excluded before the
            // Contains test.
            var name = await CheckReferenceInSpecification<QueryFormulaEntity>(e => e.ReferenceFields != null && e.ReferenceFields.Contains($",{field.Id},"), e => e.Name);
            return name ?? "";
        }
        /// <summary>
        /// The name of the first referrer of the field (reference lists hold ids between commas,
        /// e.g. ",5,12,30,"), or null.
        /// </summary>
        private Task<string> CheckReferenceInSpecification<TEntity>(
            System.Linq.Expressions.Expression<Func<TEntity, bool>> refers,
            System.Linq.Expressions.Expression<Func<TEntity, string>> name) where TEntity : class
        {
            // The query has no ordering, so when several rows refer to the field, the database
            // decides which name comes back.
            return CurrentContext.Set<TEntity>().AsNoTracking().Where(refers).Select(name).FirstOrDefaultAsync();
        }
        #endregion

        #region Advanced Filter
        /// <summary>
        /// Filters are parsed into predicates, kept only when their Identifier names a field of
        /// this sheet, typed by their column type, and combined into one predicate applied to the
        /// select expression. Filters on unknown fields are dropped silently.
        /// </summary>
        private void BuildAdvancedFilter(
            SelectContext context,
            QuerySourceContext queryContext,
            DataSheetEntity sheet,
            ViewPagingRequest request)
        {
            var filters = request.Filters;
            var list = new List<SqlExpression>();

            // The filter strings are joined with commas so the parser reads them as one list.
            var predicates = PredicateParam.Parse(string.Join(",", filters));
            var valueObjects = new List<PredicateParam>();
            var typeMappings = new Dictionary<int, RelationalTypeMapping>();

            // Predicates without an Identifier contribute 0 here, and the loop below skips them.
            var idSet = new HashSet<int>(predicates.Select(e => e.Identifier.GetValueOrDefault()));
            // ToDictionary requires the matching children to have distinct Ids.
            var fieldDictionary = sheet.Children.Where(e => idSet.Contains(e.Id))
                .ToDictionary(e => e.Id, e => e);

            foreach (var valueObject in predicates)
            {
                if (valueObject.Identifier == null)
                    continue;

                if (fieldDictionary.TryGetValue(valueObject.Identifier.Value, out var field))
                {
                    // Every column type collapses to one of three DSL types. Money becomes
                    // NumberType and so maps to double, while unlisted types fall back to
                    // StringType.
                    var fieldType = valueObject.Type switch
                    {
                        ViewCombineColumnType.Date => DslFieldType.DateType,
                        ViewCombineColumnType.Time => DslFieldType.DateType,
                        ViewCombineColumnType.DateTime => DslFieldType.DateType,
                        ViewCombineColumnType.Double => DslFieldType.NumberType,
                        ViewCombineColumnType.Fraction => DslFieldType.NumberType,
                        ViewCombineColumnType.Int => DslFieldType.NumberType,
                        ViewCombineColumnType.Long => DslFieldType.NumberType,
                        ViewCombineColumnType.Money => DslFieldType.NumberType,
                        ViewCombineColumnType.String => DslFieldType.StringType,
                        ViewCombineColumnType.Text => DslFieldType.StringType,
                        _ => DslFieldType.StringType,
                    };

                    // One mapping per field: if two filters on the same field carry different
                    // types, the first one's mapping is kept.
                    if (!typeMappings.ContainsKey(field.Id))
                    {
                        typeMappings.Add(field.Id, GetFieldTypeMapping(fieldType));
                    }

                    // String filters are turned into Like whatever operation they were parsed
                    // with.
                    if (fieldType == DslFieldType.StringType)
                    {
                        valueObject.WithOperation(PredicateOperation.Like);
                    }
                    valueObjects.Add(valueObject);
                }
            }

            // When no filter survives, the select expression is left unchanged.
            if (valueObjects.Any())
            {
                var predicatess =
                    _sqlExpressionBuilder.BuildPredicate(context, sheet, valueObjects, typeMappings);

                list.Add(_sqlExpressionBuilder.BuildLogicPredicate(predicatess, true));
            }

            if (list.Any())
            {
                var predicate = _sqlExpressionBuilder.BuildLogicPredicate(list, true);
                context.SelectExpression.ApplyPredicate(predicate);
            }
        }
        #endregion

        #region Field TypMapping
        /// <summary>
        /// Relation and list fields are compared as strings, and int fields have their own mapping,
        /// separate from number (double).
        /// </summary>
        private static IReadOnlyDictionary<int, RelationalTypeMapping> CreateFieldTypeMapping(
            ISqlExpressionFactory factory) => new Dictionary<int, RelationalTypeMapping>
            {
                [DslFieldType.StringType] = factory.FindMapping(typeof(string)),
                [DslFieldType.IntType] = factory.FindMapping(typeof(int)),
                [DslFieldType.NumberType] = factory.FindMapping(typeof(double)),
                [DslFieldType.DateType] = factory.FindMapping(typeof(DateTime)),
                [DslFieldType.RelationType] = factory.FindMapping(typeof(string)),
                [DslFieldType.ListType] = factory.FindMapping(typeof(string)),
                [DslFieldType.BoolType] = factory.FindMapping(typeof(bool)),
            };

        /// <summary>
        /// As an expression-bodied property, each read creates a new Lazy, so the dictionary is
        /// built again on every GetFieldTypeMapping call.
        /// </summary>
        private Lazy<IReadOnlyDictionary<int, RelationalTypeMapping>> FieldTypeMapping =>
            new Lazy<IReadOnlyDictionary<int, RelationalTypeMapping>>(() => CreateFieldTypeMapping(this._sqlExpressionBuilder.ExpressionFactory));

        /// <summary>
        /// Returns null for a DSL type with no entry. BuildAdvancedFilter only passes date, number
        /// and string types, and all of these have one.
        /// </summary>
        private RelationalTypeMapping GetFieldTypeMapping(int type)
        {
            if (!this.FieldTypeMapping.Value.TryGetValue(type, out var mapping))
            {
                return null;
            }

            return mapping;
        }
        #endregion

        #region Build Sql Struct Sql Command
        /// <summary>
        /// The provider name is the EF Core provider's assembly name. Each branch reads its catalog
        /// of column metadata but aliases the results to the same seven names (TABLECATALOG through
        /// SCALE), so a reader can treat every database alike. Any other provider throws.
        /// </summary>
        private static StringBuilder BuildViewStructureCommand(string providerName, string tableName, string schema)
        {
            var command = new StringBuilder(128);
            string tablename;
            // Outside Oracle, only the table name filters the rows and schema is not used.
            string condition = $"table_name = '{EscapeLiteral(tableName)}'";
            List<string> fields = new List<string>();

            switch (providerName)
            {
                // PRECISION is a reserved word, so SQL Server needs it bracketed and MySQL quotes
                // it below.
                case "Microsoft.EntityFrameworkCore.SqlServer":
                    tablename = "information_schema.columns";
                    fields.AddRange(new[]
                    {
                        "TABLE_CATALOG AS TABLECATALOG",
                        "TABLE_SCHEMA AS TABLESCHEMA",
                        "COLUMN_NAME AS COLUMNNAME",
                        "DATA_TYPE AS DATATYPE",
                        "CHARACTER_MAXIMUM_LENGTH AS DATALENGTH",
                        "NUMERIC_PRECISION AS [PRECISION]",
                        "NUMERIC_SCALE AS SCALE",
                    });
                    break;
                // Oracle's catalog has no catalog column, so an empty literal fills TABLECATALOG.
                case "Oracle.EntityFrameworkCore":
                    tablename = "all_tab_columns";
                    fields.AddRange(new[]
                    {
                        "'' AS TABLECATALOG",
                        "OWNER AS TABLESCHEMA",
                        "COLUMN_NAME AS COLUMNNAME",
                        "DATA_TYPE AS DATATYPE",
                        "DATA_LENGTH AS DATALENGTH",
                        "DATA_PRECISION AS PRECISION",
                        "DATA_SCALE AS SCALE",
                    });
                    // Oracle keeps unquoted names in upper case and scopes them by owner: table
                    // "orders" in schema APP gives OWNER = 'APP' and TABLE_NAME = 'ORDERS'.
                    condition = $"OWNER = '{EscapeLiteral(schema)}' and TABLE_NAME = '{EscapeLiteral(tableName.ToUpper())}'";
                    break;
                case "Pomelo.EntityFrameworkCore.MySql":
                    tablename = "information_schema.columns";
                    fields.AddRange(new[]
                    {
                        "TABLE_CATALOG AS TABLECATALOG",
                        "TABLE_SCHEMA AS TABLESCHEMA",
                        "COLUMN_NAME AS COLUMNNAME",
                        "DATA_TYPE AS DATATYPE",
                        "CHARACTER_MAXIMUM_LENGTH AS DATALENGTH",
                        "NUMERIC_PRECISION AS 'PRECISION'",
                        "NUMERIC_SCALE AS SCALE",
                    });
                    break;
                case "Npgsql.EntityFrameworkCore.PostgreSQL":
                    tablename = "information_schema.columns";
                    fields.AddRange(new[]
                    {
                        "TABLE_CATALOG AS TABLECATALOG",
                        "TABLE_SCHEMA AS TABLESCHEMA",
                        "COLUMN_NAME AS COLUMNNAME",
                        "DATA_TYPE AS DATATYPE",
                        "CHARACTER_MAXIMUM_LENGTH AS DATALENGTH",
                        "NUMERIC_PRECISION AS PRECISION",
                        "NUMERIC_SCALE AS SCALE",
                    });
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(providerName));
            }

            // With SQL Server and table "orders", this yields " SELECT TABLE_CATALOG AS
            // TABLECATALOG,... FROM information_schema.columns WHERE table_name = 'orders'".
            return command.Append(
                $" SELECT {string.Join<string>(',', fields)} FROM {tablename} WHERE {condition}");
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside its literal, so a'b becomes a''b. A null
        /// value stays null and interpolates as an empty literal.
        /// </summary>
        private static string EscapeLiteral(string value) => value?.Replace("'", "''");
        #endregion
    }
}
