/*
 * Builds two SELECT syntax trees for a write formula, plus a helper that tags duplicate DataTable
 * rows. The delete-report query selects the distinct target-master ids, and the add-report query
 * projects the formula's column expressions, each aliased to a target field id. Both builders copy
 * the formula's WHERE and HAVING from its AST package. They then collect every sheet those column
 * references point to, and chain the sheets onto the owner master and the target master with left
 * outer joins on the shared id column. Both end by restricting the owner master id to the @RID
 * variable. TagUniqueDataRow writes 1 or 0 into a tag column, depending on whether a row's
 * unique-column values were already seen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zennemex.Renvevio;
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    internal partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {

        private SqlStatement BuildDeleteReportExpression(WriteFormulaEntity entity,
            IReadOnlyCollection<DataSheetEntity> dataSheets)
        {
            // The normalized name of DefinedColumn.Id is both the selected column and the join key
            // on every sheet, so every joined sheet must carry this column.
            string uniqueColumn = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator().GenerateNormalizedColumnName(DefinedColumn.Id);
            // Sheets are split by owner: those of the formula's owner are referenced with This =
            // true, and those of the formula's target with This = false.
            List<DataSheetEntity> sheetsInScope = dataSheets.Where(e => e.Owner == entity.Owner).ToList();
            List<DataSheetEntity> destSheetsInScope = dataSheets.Where(e => e.Owner == entity.TargetId).ToList();
            // First throws InvalidOperationException when the target or the owner has no master
            // sheet, so both masters must exist before this runs.
            DataSheetEntity destMasterSheet = destSheetsInScope.First(e => e.Type == (int)DataSheetType.Master);
            DataSheetEntity thisMasterSheet = sheetsInScope.First(e => e.Type == (int)DataSheetType.Master);

            Identifier thisMasterSheetIdentifier = new Identifier()
            { Value = thisMasterSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            Identifier destMasterSheetIdentifier = new Identifier()
            { Value = destMasterSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            Identifier uniqueColumnIdentifier = new Identifier()
            { Value = uniqueColumn, QuoteType = QuoteType.DoubleQuote };

            MultiPartIdentifier destMaster_identifier1 = new MultiPartIdentifier();
            destMaster_identifier1.Identifiers.Add(destMasterSheetIdentifier);
            destMaster_identifier1.Identifiers.Add(uniqueColumnIdentifier);
            QuerySpecification querySpecification = new QuerySpecification()
            { UniqueRowFilter = UniqueRowFilter.Distinct };
            // The selected column is tagged with the target master's TableId, so the extraction
            // below also sees it as a target-side reference.
            querySpecification.SelectElements.Add(new SelectScalarExpression
            {
                Expression = new ColumnReferenceExpression()
                {
                    This = false,
                    TableId = destMasterSheet.Id,
                    ColumnId = 0,
                    MultiPartIdentifier = destMaster_identifier1
                }
            });

            var astPackage = entity.AstPackage();
            // The pattern match also rejects null, so a package without a filter leaves
            // WhereClause unset instead of assigning an empty condition.
            if (astPackage.Where is BooleanExpression filter)
            {
                querySpecification.WhereClause = new WhereClause() { SearchCondition = filter };
            }
            if (astPackage.Having is BooleanExpression having)
            {
                querySpecification.HavingClause = new HavingClause()
                { SearchCondition = having };
            }

            // ここから全てのプロパティを評価する.
            // テーブルごと拾い集める.
            var selfColumns = SqlAbstractSyntaxTree.Corrector.Extract(querySpecification, e => e is ColumnReferenceExpression cr && cr.TableId > 0).Cast<ColumnReferenceExpression>().ToList();
            // Extraction runs after the select list, WHERE and HAVING are in place, so a sheet
            // used by any of them gets joined; references with TableId zero or below are ignored.
            HashSet<int> thisSheets = selfColumns.Where(e => e.This).Select(e => e.TableId).ToHashSet();
            HashSet<int> destSheets = selfColumns.Where(e => !e.This).Select(e => e.TableId).ToHashSet();
            // The owner master is excluded again when the joins are built, because it already
            // forms the left side of the owner chain.
            thisSheets.Add(thisMasterSheet.Id);

            // The target chain and the owner chain are added as two separate table references, and
            // no condition links them here; any link must come from the formula's own filter.
            querySpecification.FromClause = new FromClause();

            TableReferenceExpression destMasterReferenceExpression = new TableReferenceExpression()
            {
                This = false,
                TableId = destMasterSheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            destMasterReferenceExpression.MultiPartIdentifier.Identifiers.Add(destMasterSheetIdentifier);
            var destMasterColumn = new ColumnReferenceExpression()
            {
                This = false,
                TableId = destMasterSheet.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            destMasterColumn.MultiPartIdentifier.Identifiers.Add(destMasterSheetIdentifier);
            destMasterColumn.MultiPartIdentifier.Identifiers.Add(uniqueColumnIdentifier);
            // Target sheets are looked up in the full sheet list, while owner sheets below are
            // limited to sheetsInScope. Ids are sorted so that the join order is stable between
            // calls.
            TableReference destMasterLeftJoin = BuildTableLeftJoin(destMasterReferenceExpression, destSheets.Where(e => e != destMasterSheet.Id).OrderBy(e => e), dataSheets, destMasterColumn, uniqueColumnIdentifier, false);
            querySpecification.FromClause.TableReferences.Add(destMasterLeftJoin);

            TableReferenceExpression masterReferenceExpression = new TableReferenceExpression()
            {
                This = true,
                TableId = thisMasterSheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            masterReferenceExpression.MultiPartIdentifier.Identifiers.Add(thisMasterSheetIdentifier);
            var masterColumn = new ColumnReferenceExpression()
            {
                This = true,
                TableId = thisMasterSheet.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            masterColumn.MultiPartIdentifier.Identifiers.Add(thisMasterSheetIdentifier);
            masterColumn.MultiPartIdentifier.Identifiers.Add(uniqueColumnIdentifier);
            TableReference masterLeftJoin = BuildTableLeftJoin(masterReferenceExpression, thisSheets.Where(e => e != thisMasterSheet.Id).OrderBy(e => e), sheetsInScope, masterColumn, uniqueColumnIdentifier, true);
            querySpecification.FromClause.TableReferences.Add(masterLeftJoin);

            // A bare formula filter is wrapped in parentheses, so its OR terms keep their grouping
            // once it is combined with the @RID comparison.
            List<BooleanExpression> deleteConditions = new List<BooleanExpression>();
            if (querySpecification.WhereClause?.SearchCondition != null)
            {
                BooleanExpression customCondition = querySpecification.WhereClause.SearchCondition;
                if (customCondition is BooleanParenthesisExpression exp)
                {
                    deleteConditions.Add(exp);
                }
                else
                {
                    deleteConditions.Add(new BooleanParenthesisExpression()
                    { Expression = customCondition });
                }
            }
            // This comparison ties the whole query to a single owner master row, whose id is
            // supplied as @RID at execution time.
            BooleanComparisonExpression deleteCondition = new BooleanComparisonExpression()
            {
                ComparisonType = BooleanComparisonType.Equals,
                FirstExpression = masterColumn,
                SecondExpression = new VariableReference() { Name = "@RID" }
            };
            deleteConditions.Add(deleteCondition);
            // This check always passes, because the @RID condition was just added to the list.
            if (deleteConditions.Any())
            {
                // An existing WhereClause object is reused, with its search condition replaced by
                // the combined one. A new clause is attached only when none was set.
                WhereClause where = querySpecification.WhereClause ?? new WhereClause();
                where.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(deleteConditions, true);
                if (where != querySpecification.WhereClause)
                {
                    querySpecification.WhereClause = where;
                }
            }
            return new SelectStatement { QueryExpression = querySpecification };
        }

        private SqlStatement BuildAddReportExpression(WriteFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> dataSheets)
        {
            string uniqueColumn = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator().GenerateNormalizedColumnName(DefinedColumn.Id);
            List<DataSheetEntity> sheetsInScope = dataSheets.Where(e => e.Owner == entity.Owner).ToList();
            DataSheetEntity thisMasterSheet = sheetsInScope.First(e => e.Type == (int)DataSheetType.Master);
            // Unlike the delete builder, the target master is found directly across all sheets,
            // without first building a target-scope list.
            DataSheetEntity destMasterSheet = dataSheets.First(e => e.Owner == entity.TargetId && e.Type == (int)DataSheetType.Master);

            Identifier thisMasterSheetIdentifier = new Identifier()
            { Value = thisMasterSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            Identifier destMasterSheetIdentifier = new Identifier()
            { Value = destMasterSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            Identifier uniqueColumnIdentifier = new Identifier()
            { Value = uniqueColumn, QuoteType = QuoteType.DoubleQuote };

            MultiPartIdentifier destMaster_identifier1 = new MultiPartIdentifier();
            destMaster_identifier1.Identifiers.Add(destMasterSheetIdentifier);
            destMaster_identifier1.Identifiers.Add(uniqueColumnIdentifier);
            QuerySpecification querySpecification = new QuerySpecification()
            { UniqueRowFilter = UniqueRowFilter.Distinct };
            // A column is dropped silently when its FieldId matches no child of the target master
            // or its expression is not a SelectScalarExpression.
            foreach (var item in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {
                var destruction = destMasterSheet.Children.FirstOrDefault(e => e.Id == item.FieldId);
                if (destruction == null)
                {
                    continue;
                }
                if (!(item.AstPackage().Expression is SelectScalarExpression source))
                {
                    continue;
                }
                // The alias is the field id as text, so a column with FieldId 12 is selected as
                // "12". The source expression object itself is given that alias and added to the
                // select list.
                source.ColumnName = new IdentifierOrValueExpression()
                {
                    Identifier = new Identifier { Value = destruction.Id.ToString(), QuoteType = QuoteType.DoubleQuote }
                };
                querySpecification.SelectElements.Add(source);
            }
            var astPackage = entity.AstPackage();
            if (astPackage.Where is BooleanExpression filter)
            {
                querySpecification.WhereClause = new WhereClause() { SearchCondition = filter };
            }
            if (astPackage.Having is BooleanExpression having)
            {
                querySpecification.HavingClause = new HavingClause()
                { SearchCondition = having };
            }

            // ここから全てのプロパティを評価する.
            // テーブルごと拾い集める.
            var selfColumns = SqlAbstractSyntaxTree.Corrector.Extract(querySpecification, e => e is ColumnReferenceExpression cr && cr.TableId > 0).Cast<ColumnReferenceExpression>().ToList();
            // Unlike the delete builder, no select element refers to the target master, so
            // destSheets holds only the sheets the formula's expressions reference.
            HashSet<int> thisSheets = selfColumns.Where(e => e.This).Select(e => e.TableId).ToHashSet();
            HashSet<int> destSheets = selfColumns.Where(e => !e.This).Select(e => e.TableId).ToHashSet();
            // A table id referenced both with and without This is joined only on the owner side.
            // For example, this {5,7} and dest {7,9} leave dest as {9}.
            destSheets.ExceptWith(thisSheets);

            querySpecification.FromClause = new FromClause();

            // The target chain is emitted only when some target-only sheet remains; otherwise the
            // FROM clause holds just the owner chain.
            if (destSheets.Any())
            {
                TableReferenceExpression destMasterReferenceExpression = new TableReferenceExpression()
                {
                    This = false,
                    TableId = destMasterSheet.Id,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                destMasterReferenceExpression.MultiPartIdentifier.Identifiers.Add(destMasterSheetIdentifier);
                var destMasterColumn = new ColumnReferenceExpression()
                {
                    This = false,
                    TableId = destMasterSheet.Id,
                    ColumnId = 0,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                destMasterColumn.MultiPartIdentifier.Identifiers.Add(destMasterSheetIdentifier);
                destMasterColumn.MultiPartIdentifier.Identifiers.Add(uniqueColumnIdentifier);
                TableReference destMasterLeftJoin = BuildTableLeftJoin(destMasterReferenceExpression, destSheets.Where(e => e != destMasterSheet.Id).OrderBy(e => e), dataSheets, destMasterColumn, uniqueColumnIdentifier, false);
                querySpecification.FromClause.TableReferences.Add(destMasterLeftJoin);
            }

            TableReferenceExpression masterReferenceExpression = new TableReferenceExpression()
            {
                This = true,
                TableId = thisMasterSheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            masterReferenceExpression.MultiPartIdentifier.Identifiers.Add(thisMasterSheetIdentifier);
            var masterColumn = new ColumnReferenceExpression()
            {
                This = true,
                TableId = thisMasterSheet.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            masterColumn.MultiPartIdentifier.Identifiers.Add(thisMasterSheetIdentifier);
            masterColumn.MultiPartIdentifier.Identifiers.Add(uniqueColumnIdentifier);
            // Owner-side joins are restricted to sheetsInScope, so an id belonging to another
            // owner is skipped rather than joined.
            TableReference masterLeftJoin = BuildTableLeftJoin(masterReferenceExpression, thisSheets.Where(e => e != thisMasterSheet.Id).OrderBy(e => e), sheetsInScope, masterColumn, uniqueColumnIdentifier, true);
            querySpecification.FromClause.TableReferences.Add(masterLeftJoin);

            List<BooleanExpression> insertConditions = new List<BooleanExpression>();
            if (querySpecification.WhereClause?.SearchCondition != null)
            {
                BooleanExpression customCondition = querySpecification.WhereClause.SearchCondition;
                if (customCondition is BooleanParenthesisExpression exp)
                {
                    insertConditions.Add(exp);
                }
                else
                {
                    insertConditions.Add(new BooleanParenthesisExpression()
                    { Expression = customCondition });
                }
            }
            // Despite its name, this is the same @RID restriction on the owner master that the
            // delete query uses.
            BooleanComparisonExpression deleteCondition = new BooleanComparisonExpression()
            {
                ComparisonType = BooleanComparisonType.Equals,
                FirstExpression = masterColumn,
                SecondExpression = new VariableReference() { Name = "@RID" }
            };
            insertConditions.Add(deleteCondition);
            if (insertConditions.Any())
            {
                WhereClause where = querySpecification.WhereClause ?? new WhereClause();
                where.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(insertConditions, true);
                if (where != querySpecification.WhereClause)
                {
                    querySpecification.WhereClause = where;
                }
            }
            return new SelectStatement { QueryExpression = querySpecification };
        }

        /// <summary>
        /// Folds the listed sheets into a left-deep chain: ((left LEFT JOIN t1 ON leftRid = t1.rid)
        /// LEFT JOIN t2 ON leftRid = t2.rid). Every sheet is matched against the master's id rather
        /// than the previous sheet. An empty list returns leftTable unchanged.
        /// </summary>
        private static TableReference BuildTableLeftJoin(TableReference leftTable, IEnumerable<int> tables, IReadOnlyCollection<DataSheetEntity> limit, ScalarExpression leftRid, Identifier rid, bool useThis)
        {
            TableReference tableReference = leftTable;
            foreach (int tableId in tables)
            {
                // Ids not present in limit are skipped without error, so limit decides which
                // sheets may join.
                var table = limit.FirstOrDefault(e => e.Id == tableId);
                if (table == null)
                {
                    continue;
                }
                Identifier slaveIdentifier = new Identifier()
                { Value = table.TableName, QuoteType = QuoteType.DoubleQuote };
                TableReferenceExpression slaveReference = new TableReferenceExpression()
                {
                    This = useThis,
                    TableId = tableId,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                slaveReference.MultiPartIdentifier.Identifiers.Add(slaveIdentifier);
                var destMaster_slave = new ColumnReferenceExpression()
                {
                    This = useThis,
                    TableId = tableId,
                    ColumnId = 0,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                destMaster_slave.MultiPartIdentifier.Identifiers.Add(slaveIdentifier);
                // The same rid Identifier instance is placed in every joined column reference.
                destMaster_slave.MultiPartIdentifier.Identifiers.Add(rid);
                BooleanComparisonExpression destMaster_Condition = new BooleanComparisonExpression()
                {
                    ComparisonType = BooleanComparisonType.Equals,
                    FirstExpression = leftRid,
                    SecondExpression = destMaster_slave
                };
                // A left outer join keeps master rows that have no row in the joined sheet, with
                // that sheet's columns coming back null.
                QualifiedJoin masterJoin = new QualifiedJoin
                {
                    FirstTableReference = tableReference,
                    SecondTableReference = slaveReference,
                    SearchCondition = destMaster_Condition,
                    QualifiedJoinType = QualifiedJoinType.LeftOuter
                };
                tableReference = masterJoin;
            }
            return tableReference;
        }

        /// <summary>
        /// Sets the tag column to 1 for the first occurrence of each unique-column value
        /// combination and to 0 for later ones, or for any row already present in existing. With no
        /// unique columns, every row gets 1. For example, with unique column Code, existing holding
        /// "A" and input A, B, B, the tags are 0, 1, 0.
        /// </summary>
        private static void TagUniqueDataRow(DataTable input, DataTable existing, DataColumn tag, IList<string> uniqueColumns)
        {
            bool hasUniqueColumns = uniqueColumns.Any();
            bool hasExisting = existing != null && existing.Rows.Count > 0;
            for (int i = 0; i < input.Rows.Count; i++)
            {
                DataRow row = input.Rows[i];
                bool duplicated = false;
                if (hasUniqueColumns)
                {
                    if (hasExisting)
                    {
                        foreach (DataRow existingRow in existing.Rows)
                        {
                            // Values are compared with object.Equals, so both value and boxed type
                            // must match; a boxed Int32 1 does not equal a boxed Int64 1.
                            if (uniqueColumns.All(col => existingRow[col].Equals(row[col])))
                            {
                                duplicated = true;
                                break;
                            }
                        }
                    }
                    // Only earlier rows already tagged 1 are compared, and the scan stops at the
                    // first match, so each duplicate is checked against kept rows only.
                    for (int j = 0; j < i && !duplicated; j++)
                    {
                        DataRow inputRow = input.Rows[j];
                        if (inputRow[tag].Equals(1) && uniqueColumns.All(col => inputRow[col].Equals(row[col])))
                        {
                            duplicated = true;
                        }
                    }
                }
                row[tag] = duplicated ? 0 : 1;
                // AcceptChanges marks the row Unchanged, so this tag write, together with any
                // other pending edit on the row, is no longer tracked as a change.
                row.AcceptChanges();
            }
        }
    }
}
