/*
 * Builds SQL syntax trees, as SELECT statements, that drive a write formula's record updates,
 * record adds, record deletes and group (report) adds and deletes against data sheets. One
 * dispatcher switches on the entity's write type and calls a per-case builder, picking the remote
 * variant when the target sheet's Type is 3. The cron-job dispatcher calls a cron-job builder for
 * each write type and passes the target sheet along. For the update, add-record and new-report
 * cases, a GROUP BY clause generated from the finished query specification is attached afterwards.
 * The two cron-job record builders here assemble a DISTINCT select of the destination id and the
 * formula columns, take WHERE, HAVING and FROM from the entity's AST package, and add the
 * destination table, left-joining any other referenced table that is not a source.
 */
using System;
using System.Collections.Generic;
using Renvevio.Interfaces;
using System.Linq;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Microsoft.AspNetCore.Http;
using Renvevio.Options;
using System.Dynamic;
using System.Data.Common;

namespace Renvevio.Repository
{
    internal partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        /// <summary>
        /// Returns a filter for picking destination sheets. Record writes match the sheet whose Id
        /// is TargetId. Group writes look up the template with that id and match sheets it owns, of
        /// Type 0 or Type 3 depending on the template's type. Any other write type keeps the
        /// accept-all default, so every sheet passes.
        /// </summary>
        private Func<DataSheetEntity, bool> GetDestSheetPredicateOfEntity(WriteFormulaEntity entity)
        {
            // Accept-all default, returned unchanged for write types the switch does not name.
            Func<DataSheetEntity, bool> destPredicate = e => true;
            switch ((WriteType)entity.WriteType)
            {
                // 記録更新
                // 記録追加
                // 記録削除
                case WriteType.UpdateRecord:
                case WriteType.AddRecord:
                case WriteType.DeleteRecord:
                    destPredicate = e => e.Id == entity.TargetId;
                    break;
                // グループ記録削除
                // グループ記録追加
                case WriteType.DeleteReport:
                case WriteType.NewReport:
                    // Reads only the template's Type. If no template has this id, FirstOrDefault
                    // yields the type's default value, which the test below treats like type 0.
                    var targetType = EntityQuery<TemplateEntity>()
                        .Where(e => e.Id == entity.TargetId)
                        .Select(e => e.Type)
                        .FirstOrDefault();
                    // Only template type 0 selects Type 0 sheets. Every other value, for example
                    // template type 1, selects the owner's Type 3 sheets.
                    if (targetType == 0)
                    { // データシート
                        destPredicate = e => e.Owner == entity.TargetId && e.Type == 0;
                    }
                    else
                    { // リモートデータシート
                        destPredicate = e => e.Owner == entity.TargetId && e.Type == 3;
                    }
                    break;
                default:
                    break;
            }
            return destPredicate;
        }

        /// <summary>
        /// Non-cron dispatcher. It picks one builder per write type and returns null for any write
        /// type it does not handle. That null then skips the GROUP BY step, because the pattern
        /// match fails.
        /// </summary>
        private SqlStatement BuildUpdateFormulaExpression(WriteFormulaEntity entity)
        {
            bool isSyncRecordsToHost = false;
            SqlStatement expression = null;
            var dataSheets = entity.Attribute<ExpressionContext>().Model;
            var target = entity.Target;
            // With a null Target the comparison is false, so the local (non-remote) builders are
            // used.
            var isRemote = target?.Type == 3; // 3: RemoteDataSheet;
            switch ((WriteType)entity.WriteType)
            {
                // 記録更新
                case WriteType.UpdateRecord:
                    if (isRemote)
                    {
                        expression = BuildUpdateRemoteRecordExpression(entity, dataSheets, target);
                    }
                    else
                    {
                        expression = BuildUpdateRecordExpression(entity, dataSheets);
                    }
                    // Marks the cases whose select output is grouped after building: update, add
                    // record and new report. Delete cases are left ungrouped.
                    isSyncRecordsToHost = true;
                    break;
                // 記録追加
                case WriteType.AddRecord:
                    expression = BuildAddRecordExpression(entity, dataSheets);
                    isSyncRecordsToHost = true;
                    break;
                // 記録削除
                case WriteType.DeleteRecord:
                    expression = BuildDeleteRecordExpression(entity, dataSheets);
                    break;
                // グループ記録削除
                case WriteType.DeleteReport:
                    if (isRemote)
                    {
                        expression = BuildDeleteRemoteReportExpression(entity, dataSheets, target);
                    }
                    else
                    {
                        expression = BuildDeleteReportExpression(entity, dataSheets);
                    }
                    break;
                // グループ記録追加
                case WriteType.NewReport:
                    if (isRemote)
                    {
                        expression = BuildAddRemoteReportExpression(entity, dataSheets, target);
                    }
                    else
                    {
                        expression = BuildAddReportExpression(entity, dataSheets);
                    }
                    isSyncRecordsToHost = true;
                    break;
                default:
                    break;
            }
            // Grouping only applies when the result is a SelectStatement wrapping a
            // QuerySpecification. Any other statement shape is returned untouched, and the
            // generated clause replaces any GroupByClause already on the query.
            if (isSyncRecordsToHost) // 更新候補記録データ追加
            {
                if (expression is SelectStatement selectStatement)
                {
                    if (selectStatement.QueryExpression is QuerySpecification querySpecification)
                    {
                        querySpecification.GroupByClause = SqlAbstractSyntaxTree.GenerateGroupby(querySpecification);
                    }
                }
            }
            return expression;
        }

        /// <summary>
        /// Cron-job counterpart of the dispatcher above. There is no remote check here; every case
        /// passes Target to its cron builder, and the update builder below reads the sheet type
        /// itself. The same GROUP BY rule applies to the same three write types.
        /// </summary>
        private SqlStatement BuildCronJobUpdateFormulaExpression(WriteFormulaEntity entity)
        {
            bool isSyncRecordsToHost = false;
            SqlStatement expression = null;
            var dataSheets = entity.Attribute<ExpressionContext>().Model;
            var target = entity.Target;
            switch ((WriteType)entity.WriteType)
            {
                // 記録更新
                case WriteType.UpdateRecord:
                    // 記録データ
                    expression = BuildUpdateCronJobRecordExpression(entity, dataSheets, target);
                    isSyncRecordsToHost = true;
                    break;
                // 記録追加
                case WriteType.AddRecord:
                    expression = BuildAddCronJobRecordExpression(entity, dataSheets, target);
                    isSyncRecordsToHost = true;
                    break;
                // 記録削除
                case WriteType.DeleteRecord:
                    expression = BuildDeleteCronJobRecordExpression(entity, dataSheets, target);
                    break;
                // グループ記録削除
                case WriteType.DeleteReport:
                    expression = BuildDeleteCronJobReportExpression(entity, dataSheets, target);
                    break;
                // グループ記録追加
                case WriteType.NewReport:
                    expression = BuildAddCronJobReportExpression(entity, dataSheets, target);
                    isSyncRecordsToHost = true;
                    break;
                default:
                    break;
            }
            if (isSyncRecordsToHost) // 更新候補記録データ追加
            {
                if (expression is SelectStatement selectStatement)
                {
                    if (selectStatement.QueryExpression is QuerySpecification querySpecification)
                    {
                        querySpecification.GroupByClause = SqlAbstractSyntaxTree.GenerateGroupby(querySpecification);
                    }
                }
            }
            return expression;
        }

        /// <summary>
        /// Builds the cron-job update query. For non-remote sheets it selects the destination Id,
        /// plus the ModUid column for Type 1 and 2 sheets, then each formula expression aliased by
        /// its field id. It attaches the package's WHERE, HAVING and FROM, and appends the
        /// destination table to FROM, joined to the other referenced tables when there are several.
        /// </summary>
        private SqlStatement BuildUpdateCronJobRecordExpression(WriteFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> dataSheets, DataSheetEntity destSheet)
        {
            // The generator's normalized names for the Id and ModUid system columns become the
            // quoted column identifiers used below.
            var destSheetAlias = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();

            var id = destSheetAlias.GenerateNormalizedColumnName(DefinedColumn.Id);
            var updateUser = destSheetAlias.GenerateNormalizedColumnName(DefinedColumn.ModUid);
            var destTableName = new Identifier() { Value = destSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            var idIdentifier = new Identifier() { Value = id, QuoteType = QuoteType.DoubleQuote };

            // Two-part "table"."id" identifier naming the destination's id column.
            var destMultiPartIdentifier = new MultiPartIdentifier();
            destMultiPartIdentifier.Identifiers.Add(destTableName);
            destMultiPartIdentifier.Identifiers.Add(idIdentifier);

            // ColumnId 0 marks a system column. TableId ties the reference to the destination
            // sheet, so the table-id extraction further down counts the destination as referenced.
            var tableIdReferenceExpression = new ColumnReferenceExpression()
            {
                This = false,
                TableId = destSheet.Id,
                ColumnId = 0, // 0: SysColumn
                MultiPartIdentifier = destMultiPartIdentifier
            };

            var querySpecification = new QuerySpecification();
            // DISTINCT collapses rows that the left joins would otherwise repeat for the same
            // output values.
            querySpecification.UniqueRowFilter = UniqueRowFilter.Distinct;

            // Remote sheets get no id or update-user column in the select list, and later get no
            // joins either.
            var isRemote = destSheet.Type == 3; // 3: RemoteDataSheet
            if (!isRemote)
            {
                querySpecification.SelectElements.Add(new SelectScalarExpression() { Expression = tableIdReferenceExpression });
                // Only Type 1 and 2 sheets also select the update-user column, built the same way
                // as the id reference.
                if (destSheet.Type == 1 || destSheet.Type == 2) // 1: MasterSheet 2: GroupSheet
                {
                    var updateUserIdentifier = new Identifier() { Value = updateUser, QuoteType = QuoteType.DoubleQuote };

                    // テーブル
                    var tableUpdateUserMultiPartIdentifier = new MultiPartIdentifier();
                    tableUpdateUserMultiPartIdentifier.Identifiers.Add(destTableName);
                    tableUpdateUserMultiPartIdentifier.Identifiers.Add(updateUserIdentifier);

                    var tableUpdateUserReferenceExpression = new ColumnReferenceExpression()
                    {
                        This = false,
                        TableId = destSheet.Id,
                        ColumnId = 0, // 0: SysColumn
                        MultiPartIdentifier = tableUpdateUserMultiPartIdentifier
                    };

                    querySpecification.SelectElements.Add(new SelectScalarExpression() { Expression = tableUpdateUserReferenceExpression });
                }
            }
            // select fields
            foreach (var field in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {
                // A formula column is kept only if its FieldId is a child field of the destination
                // sheet and its expression is a SelectScalarExpression. Other columns are silently
                // skipped.
                var dataField = destSheet.Children.FirstOrDefault(e => e.Id == field.FieldId);

                if (dataField != null)
                {
                    var selectScalarExpression = field.AstPackage().Expression as SelectScalarExpression;
                    if (selectScalarExpression != null)
                    {
                        // Assigns the alias on the expression object obtained from the column's
                        // package. Output columns are therefore named by the numeric field id,
                        // e.g. field 42 becomes "42".
                        selectScalarExpression.ColumnName = new IdentifierOrValueExpression() { Identifier = new Identifier() { Value = dataField.Id.ToString(), QuoteType = QuoteType.DoubleQuote } };
                        querySpecification.SelectElements.Add(selectScalarExpression);
                    }
                }
            }
            // where句
            var astPackage = entity.AstPackage();
            // A missing or non-boolean Where in the package leaves the query without a WHERE
            // clause. HAVING below follows the same rule.
            if (astPackage.Where is BooleanExpression whereBooleanExpression)
            {
                querySpecification.WhereClause = new WhereClause() { SearchCondition = whereBooleanExpression };
            }
            // having句
            if (astPackage.Having is BooleanExpression havingBooleanExpression)
            {
                querySpecification.HavingClause = new HavingClause() { SearchCondition = havingBooleanExpression };
            }
            // from句
            if (astPackage.From is FromClause fromClause)
            {
                // The package's own FromClause object is used, so the destination table appended
                // further down is added to that same clause.
                querySpecification.FromClause = fromClause;
            }
            // 作成中のfrom句に : データソース(添付ファイルは抜く)
            var attachedDataSources = entity.Sources.Select(e => e.TableId).ToList();
            // Keeps column references with a positive TableId. Per the comment, references without
            // one are arguments and are left out.
            Func<SqlFragment, bool> getAllColumnsColumnPredicate = e =>
            {
                return e is ColumnReferenceExpression castedColumn && castedColumn.TableId > 0; // 引数は引っこ抜きます + 添付を除く
            };
            // Collects the distinct table ids referenced by the query built so far, minus sources.
            // Example: references to tables 5 (destination), 7 and 9, with 9 a source, give {5,
            // 7}.
            var remainingTableIds = SqlAbstractSyntaxTree.Corrector.Extract(querySpecification, getAllColumnsColumnPredicate).Cast<ColumnReferenceExpression>().ToList()
                .Where(e => attachedDataSources.Contains(e.TableId) == false) // ソース(添付) + 記録保存先
                .Select(e => e.TableId)
                .ToHashSet();
            // If every referenced table is a source, or there is none, nothing is added to FROM.
            if (remainingTableIds.Any())
            {
                // テーブル
                var tableReference = new TableReferenceExpression()
                {
                    This = false,
                    TableId = destSheet.Id,
                    MultiPartIdentifier = new MultiPartIdentifier(),
                };
                tableReference.MultiPartIdentifier.Identifiers.Add(destTableName);
                TableReference tableReferenceWithJoins = tableReference as TableReference;
                // Joins are built only for non-remote sheets when more than one id remains.
                // Example {5, 7}: count 2, so table 7 is joined. With {7} alone the count is 1, so
                // the destination is added without joins.
                if (!isRemote && remainingTableIds.Count > 1)
                {
                    // テーブル
                    var leftMultiPartIdentifier = new MultiPartIdentifier();
                    leftMultiPartIdentifier.Identifiers.Add(destTableName);
                    leftMultiPartIdentifier.Identifiers.Add(idIdentifier);
                    var leftColumn = new ColumnReferenceExpression()
                    {
                        This = false,
                        TableId = destSheet.Id,
                        ColumnId = 0, // 0: SysColumn
                        MultiPartIdentifier = leftMultiPartIdentifier
                    };

                    // The destination id is dropped from the join list and the rest are sorted
                    // ascending, so the join order does not depend on hash-set order. The result
                    // of BuildTableLeftJoin replaces the bare table reference.
                    tableReferenceWithJoins = BuildTableLeftJoin(
                        tableReference,
                        remainingTableIds.Where(e => e != destSheet.Id).OrderBy(e => e),
                        dataSheets,
                        leftColumn,
                        idIdentifier,
                        false
                    );
                }
                querySpecification.FromClause.TableReferences.Add(tableReferenceWithJoins);
            }
            // The list holds at most the one WHERE condition. It is wrapped in parentheses unless
            // it already is one, then passed through CombineBooleanExpressions.
            var filterPredicates = new List<BooleanExpression>();
            // where句
            if (querySpecification.WhereClause?.SearchCondition != null)
            {
                var searchCondition = querySpecification.WhereClause.SearchCondition;
                if (searchCondition is BooleanParenthesisExpression paren)
                {
                    filterPredicates.Add(paren);
                }
                else
                {
                    filterPredicates.Add(new BooleanParenthesisExpression { Expression = searchCondition });
                }
            }
            if (filterPredicates.Any())
            {
                // The list is only non-empty when WhereClause already exists, so the same clause
                // object gets the combined condition and the reassignment branch does not run
                // here.
                var whereClause = querySpecification.WhereClause ?? new WhereClause();
                whereClause.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(filterPredicates, true);
                if (whereClause != querySpecification.WhereClause)
                {
                    querySpecification.WhereClause = whereClause;
                }
            }
            // The query is returned as a SelectStatement; the dispatcher then adds GROUP BY for
            // this write type.
            return new SelectStatement()
            {
                QueryExpression = querySpecification
            };
        }

        /// <summary>
        /// Cron-job add-record query. The destSheet argument is discarded and replaced by the sheet
        /// whose Id is TargetId. FROM and joins use the Type 0 sheet sharing that sheet's Owner,
        /// while the select list holds the id plus formula columns aliased by field id.
        /// </summary>
        private SqlStatement BuildAddCronJobRecordExpression(WriteFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> dataSheets, DataSheetEntity destSheet)
        {
            var destSheetAlias = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();

            var id = destSheetAlias.GenerateNormalizedColumnName(DefinedColumn.Id);
            // First throws InvalidOperationException when no sheet in dataSheets has TargetId. The
            // lookup on the next line throws the same way when the owner has no Type 0 sheet.
            destSheet = dataSheets.First(e => e.Id == entity.TargetId);
            var destMasterSheet = dataSheets.First(e => e.Owner == destSheet.Owner && e.Type == 0);
            // The table name comes from the owner's Type 0 sheet, not from the TargetId sheet.
            var destTableName = new Identifier() { Value = destMasterSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            var idIdentifier = new Identifier() { Value = id, QuoteType = QuoteType.DoubleQuote };

            var destMultiPartIdentifier = new MultiPartIdentifier();
            destMultiPartIdentifier.Identifiers.Add(destTableName);
            destMultiPartIdentifier.Identifiers.Add(idIdentifier);

            // The identifier names the Type 0 sheet's table, but TableId is the TargetId sheet's
            // id, and that is the id the extraction below records for this column.
            var tableIdReferenceExpression = new ColumnReferenceExpression()
            {
                This = false,
                TableId = destSheet.Id,
                ColumnId = 0, // 0: SysColumn
                MultiPartIdentifier = destMultiPartIdentifier
            };

            var querySpecification = new QuerySpecification();
            querySpecification.UniqueRowFilter = UniqueRowFilter.Distinct;
            // Unlike the update builder, the id is always selected and there is no sheet-type or
            // remote check and no update-user column.
            querySpecification.SelectElements.Add(new SelectScalarExpression() { Expression = tableIdReferenceExpression });

            // select fields
            foreach (var field in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {
                // Field lookup uses the TargetId sheet's children, so formula columns for fields
                // outside that sheet are skipped.
                var dataField = destSheet.Children.FirstOrDefault(e => e.Id == field.FieldId);

                if (dataField != null)
                {
                    var selectScalarExpression = field.AstPackage().Expression as SelectScalarExpression;
                    if (selectScalarExpression != null)
                    {
                        // Output columns are aliased by field id, as in the update builder.
                        selectScalarExpression.ColumnName = new IdentifierOrValueExpression() { Identifier = new Identifier() { Value = dataField.Id.ToString(), QuoteType = QuoteType.DoubleQuote } };
                        querySpecification.SelectElements.Add(selectScalarExpression);
                    }
                }
            }
            // where句
            var astPackage = entity.AstPackage();
            // WHERE and HAVING come from the package; non-boolean values leave the clause unset.
            if (astPackage.Where is BooleanExpression whereBooleanExpression)
            {
                querySpecification.WhereClause = new WhereClause() { SearchCondition = whereBooleanExpression };
            }
            // having句
            if (astPackage.Having is BooleanExpression havingBooleanExpression)
            {
                querySpecification.HavingClause = new HavingClause() { SearchCondition = havingBooleanExpression };
            }
            // from句
            if (astPackage.From is FromClause fromClause)
            {
                // The destination table appended further down goes into this same package-supplied
                // FROM clause.
                querySpecification.FromClause = fromClause;
            }
            // 作成中のfrom句に : データソース(添付ファイルは抜く)
            var attachedDataSources = entity.Sources.Select(e => e.TableId).ToList();
            Func<SqlFragment, bool> getAllColumnsColumnPredicate = e =>
            {
                return e is ColumnReferenceExpression castedColumn && castedColumn.TableId > 0; // 引数は引っこ抜きます + 添付を除く
            };
            // Same extraction as the update builder: distinct positive table ids from column
            // references, with source tables removed.
            var remainingTableIds = SqlAbstractSyntaxTree.Corrector.Extract(querySpecification, getAllColumnsColumnPredicate).Cast<ColumnReferenceExpression>().ToList()
                .Where(e => attachedDataSources.Contains(e.TableId) == false) // ソース(添付) + 記録保存先
                .Select(e => e.TableId)
                .ToHashSet();
            if (remainingTableIds.Any())
            {
                // テーブル
                var tableReference = new TableReferenceExpression()
                {
                    This = false,
                    TableId = destMasterSheet.Id,
                    MultiPartIdentifier = new MultiPartIdentifier(),
                };
                tableReference.MultiPartIdentifier.Identifiers.Add(destTableName);
                TableReference tableReferenceWithJoins = tableReference as TableReference;
                // There is no remote check here; joins are built whenever more than one table id
                // remains.
                if (remainingTableIds.Count > 1)
                {
                    // テーブル
                    var leftMultiPartIdentifier = new MultiPartIdentifier();
                    leftMultiPartIdentifier.Identifiers.Add(destTableName);
                    leftMultiPartIdentifier.Identifiers.Add(idIdentifier);
                    var leftColumn = new ColumnReferenceExpression()
                    {
                        This = false,
                        TableId = destMasterSheet.Id,
                        ColumnId = 0, // 0: SysColumn
                        MultiPartIdentifier = leftMultiPartIdentifier
                    };

                    // Only the Type 0 sheet's id is removed from the join list. The remaining ids
                    // are sorted ascending and joined using the Type 0 sheet's id column as the
                    // left column.
                    tableReferenceWithJoins = BuildTableLeftJoin(
                        tableReference,
                        remainingTableIds.Where(e => e != destMasterSheet.Id).OrderBy(e => e),
                        dataSheets,
                        leftColumn,
                        idIdentifier,
                        false
                    );
                }
                querySpecification.FromClause.TableReferences.Add(tableReferenceWithJoins);
            }
            // As in the update builder, the only predicate is the existing WHERE condition,
            // wrapped in parentheses and passed through CombineBooleanExpressions.
            var filterPredicates = new List<BooleanExpression>();
            // where句
            if (querySpecification.WhereClause?.SearchCondition != null)
            {
                var searchCondition = querySpecification.WhereClause.SearchCondition;
                if (searchCondition is BooleanParenthesisExpression paren)
                {
                    filterPredicates.Add(paren);
                }
                else
                {
                    filterPredicates.Add(new BooleanParenthesisExpression { Expression = searchCondition });
                }
            }
            if (filterPredicates.Any())
            {
                // WhereClause is already set whenever a predicate exists, so the existing clause
                // is updated in place.
                var whereClause = querySpecification.WhereClause ?? new WhereClause();
                whereClause.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(filterPredicates, true);
                if (whereClause != querySpecification.WhereClause)
                {
                    querySpecification.WhereClause = whereClause;
                }
            }
            // Returns the SELECT; the cron dispatcher attaches GROUP BY for the add-record case.
            return new SelectStatement()
            {
                QueryExpression = querySpecification
            };
        }
    }
}
