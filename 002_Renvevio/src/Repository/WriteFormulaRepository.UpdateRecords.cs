/*
 * Builds SQL SELECT statements, as syntax trees, that read the values a write formula computes for
 * a single record, keyed by the `@RID` parameter. Both methods find the owner's Master sheet and
 * the destination sheet, add the formula's column expressions (named by field id) and its WHERE
 * and HAVING parts, then gather the sheet ids those expressions reference. They build the FROM
 * list from left-join chains through `BuildTableLeftJoin`. They AND-combine the formula's
 * condition with an equality on the master's id column. `BuildUpdateRemoteRecordExpression`
 * returns only the computed columns; `BuildUpdateRecordExpression` puts the destination record id,
 * and for Detail and Cross sheets the link id, before them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

using Zennemex.Renvevio.Sql.Ast;

using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        /// <summary>
        /// Builds the query for a destination sheet passed in by the caller; its select list holds
        /// only the formula columns that map to fields of `destsheet`.
        /// </summary>
        private SqlStatement BuildUpdateRemoteRecordExpression(WriteFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> dataSheets, DataSheetEntity destsheet)
        {
            // The normalized name of the defined Id column serves as the join key and as the
            // column that `@RID` is compared with.
            var generator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            var columnNameRid = generator.GenerateNormalizedColumnName(DefinedColumn.Id);

            // Only sheets with the formula's owner are searched for the Master sheet and passed on
            // as join candidates.
            var allSheetEntities = dataSheets
                .Where(e => e.Owner == entity.Owner)
                .ToList();

            // `First` throws `InvalidOperationException` if the owner has no Master sheet.
            var thisMasterSheet = allSheetEntities.First(e => e.Type == (int)DataSheetType.Master);
            var thisDestSheet = destsheet;

            // `destTableIdentifier` holds the Master sheet's table name and `smastTableIdentifier`
            // holds the destination sheet's table name; all three identifiers are double-quoted.
            var destTableIdentifier = new Identifier() { Value = thisMasterSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            var smastTableIdentifier = new Identifier() { Value = thisDestSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            var columnIdentifier = new Identifier() { Value = columnNameRid, QuoteType = QuoteType.DoubleQuote };

            // DISTINCT keeps the joins below from yielding repeated rows.
            var querySpecification = new QuerySpecification { UniqueRowFilter = UniqueRowFilter.Distinct };

            foreach (var item in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {
                // Formula columns whose field is not a child of the destination sheet are left out
                // of the query.
                var field = thisDestSheet.Children.FirstOrDefault(e => e.Id == item.FieldId);
                if (field is null)
                {
                    continue;
                }

                if (item.AstPackage().Expression is SelectScalarExpression selectScalarExpression)
                {
                    // The expression is aliased with the field id in double quotes, so a column
                    // named "12" holds the value for field 12.
                    selectScalarExpression.ColumnName = new IdentifierOrValueExpression { Identifier = new Identifier { Value = field.Id.ToString(), QuoteType = QuoteType.DoubleQuote } };
                    querySpecification.SelectElements.Add(selectScalarExpression);
                }
            }

            // The formula's own WHERE and HAVING parts are attached before the column scan, so
            // sheets they reference are joined too.
            var package = entity.AstPackage();
            if (package.Where is BooleanExpression where)
            {
                querySpecification.WhereClause = new WhereClause { SearchCondition = where };
            }

            if (package.Having is BooleanExpression having)
            {
                querySpecification.HavingClause = new HavingClause { SearchCondition = having };
            }

            // Only column references with a positive table id count as sheet references.
            bool isMatchColumnExpression(SqlFragment e) => e is ColumnReferenceExpression f && f.TableId > 0;
            var columnExpressions = SqlAbstractSyntaxTree.Corrector.Extract(querySpecification, isMatchColumnExpression).Cast<ColumnReferenceExpression>().ToList();
            // For references to table 7 marked `This` and to tables 7 and 9 unmarked, `masterId`
            // is {7} and, after `ExceptWith`, `isolIdSet` is {9}.
            var masterId = columnExpressions.Where(e => e.This).Select(e => e.TableId).ToHashSet();
            var isolIdSet = columnExpressions.Where(e => !e.This).Select(e => e.TableId).ToHashSet();
            isolIdSet.ExceptWith(masterId);

            querySpecification.FromClause = new FromClause();
            // When any unmarked sheet is referenced, the destination sheet table is added as its
            // own FROM entry, with no joined tables of its own.
            if (isolIdSet.Any())
            {
                var isoltabref = new TableReferenceExpression
                {
                    This = false,
                    TableId = thisDestSheet.Id,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                isoltabref.MultiPartIdentifier.Identifiers.Add(smastTableIdentifier);

                querySpecification.FromClause.TableReferences.Add(isoltabref);
            }

            var masteref = new TableReferenceExpression
            {
                This = true,
                TableId = thisMasterSheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            masteref.MultiPartIdentifier.Identifiers.Add(destTableIdentifier);

            // The Master sheet's Id column, `"master"."id"` in form, is used both as the join key
            // and in the record filter.
            var masterFirstColumnExpression = new ColumnReferenceExpression
            {
                This = true,
                TableId = thisMasterSheet.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            masterFirstColumnExpression.MultiPartIdentifier.Identifiers.Add(destTableIdentifier);
            masterFirstColumnExpression.MultiPartIdentifier.Identifiers.Add(columnIdentifier);

            // The other `This` sheets are passed in ascending id order, which makes the join
            // order, and the SQL text, repeatable for the same formula.
            var masterAndIsolJoinedTable = BuildTableLeftJoin(masteref, masterId.Where(e => e != thisMasterSheet.Id).OrderBy(e => e), allSheetEntities, masterFirstColumnExpression, columnIdentifier, true);

            querySpecification.FromClause.TableReferences.Add(masterAndIsolJoinedTable);

            var whereConditions = new List<BooleanExpression>();
            // A condition that isn't already parenthesised is wrapped, so one containing OR stays
            // one unit when the id filter is combined with it.
            if (querySpecification.WhereClause?.SearchCondition is BooleanExpression parserWhereCondition)
            {
                if (parserWhereCondition is BooleanParenthesisExpression parenthetic)
                {
                    whereConditions.Add(parenthetic);
                }
                else
                {
                    whereConditions.Add(new BooleanParenthesisExpression { Expression = parserWhereCondition });
                }
            }

            // Callers must bind `@RID`; the statement reads only the master record with that id.
            var filteringByEntityId = new BooleanComparisonExpression
            {
                ComparisonType = BooleanComparisonType.Equals,
                FirstExpression = masterFirstColumnExpression,
                SecondExpression = new VariableReference { Name = "@RID" }
            };
            whereConditions.Add(filteringByEntityId);

            if (whereConditions.Any())
            {
                // An existing WHERE clause object is reused and its condition replaced; a new one
                // is attached only when the formula had none.
                var whereClause = querySpecification.WhereClause ?? new WhereClause();
                whereClause.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(whereConditions, true);
                if (whereClause != querySpecification.WhereClause)
                {
                    querySpecification.WhereClause = whereClause;
                }
            }

            return new SelectStatement
            {
                QueryExpression = querySpecification
            };
        }

        /// <summary>
        /// Builds the query for the formula's target sheet; rows start with the destination record
        /// id, so each computed row can be matched to the record it belongs to.
        /// </summary>
        private SqlStatement BuildUpdateRecordExpression(WriteFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> dataSheets)
        {
            INameGeneratorFactory factory = DbContextProvider.GetService<INameGeneratorFactory>();
            var generator = factory.CreateObjectNameGenerator();
            // The link-id column name is only used when the destination is a Detail or Cross
            // sheet.
            var columnNameRid = generator.GenerateNormalizedColumnName(DefinedColumn.Id);
            var columnNameLinked = generator.GenerateNormalizedColumnName(DefinedColumn.LinkId);

            var allSheetEntities = dataSheets
                .Where(e => e.Owner == entity.Owner)
                .ToList();

            var thisMasterSheet = allSheetEntities.First(e => e.Type == (int)DataSheetType.Master);
            // The target sheet is looked up among all passed sheets, not just the owner's, and
            // `First` throws if `TargetId` matches none.
            var thisDestSheet = dataSheets.First(e => e.Id == entity.TargetId);

            var destTableIdentifier = new Identifier() { Value = thisMasterSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            var smastTableIdentifier = new Identifier() { Value = thisDestSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            var columnIdentifier = new Identifier() { Value = columnNameRid, QuoteType = QuoteType.DoubleQuote };

            var masterSelectColumnIdentifierName = new MultiPartIdentifier();
            masterSelectColumnIdentifierName.Identifiers.Add(smastTableIdentifier);
            masterSelectColumnIdentifierName.Identifiers.Add(columnIdentifier);

            // The record id of the destination sheet is always the first select element.
            var selectRid = new ColumnReferenceExpression
            {
                This = false,
                TableId = thisDestSheet.Id,
                ColumnId = 0,
                MultiPartIdentifier = masterSelectColumnIdentifierName
            };

            var querySpecification = new QuerySpecification { UniqueRowFilter = UniqueRowFilter.Distinct };
            querySpecification.SelectElements.Add(new SelectScalarExpression { Expression = selectRid });
            // Only Detail and Cross destination sheets carry a link-id column in the select list,
            // placed right after the record id. Readers that use positions depend on this order.
            if (thisDestSheet.Type == (int)DataSheetType.Detail || thisDestSheet.Type == (int)DataSheetType.Cross)
            {
                var columnLinked = new Identifier() { Value = columnNameLinked, QuoteType = QuoteType.DoubleQuote };
                var selectLinkId = new ColumnReferenceExpression
                {
                    This = false,
                    TableId = thisDestSheet.Id,
                    ColumnId = 0,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                selectLinkId.MultiPartIdentifier.Identifiers.Add(smastTableIdentifier);
                selectLinkId.MultiPartIdentifier.Identifiers.Add(columnLinked);

                querySpecification.SelectElements.Add(new SelectScalarExpression { Expression = selectLinkId });
            }

            // Formula columns follow the id columns, aliased by field id, and columns for fields
            // not on the target sheet are skipped.
            foreach (var item in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {
                var field = thisDestSheet.Children.FirstOrDefault(e => e.Id == item.FieldId);
                if (field is null)
                {
                    continue;
                }

                if (item.AstPackage().Expression is SelectScalarExpression selectScalarExpression)
                {
                    selectScalarExpression.ColumnName = new IdentifierOrValueExpression { Identifier = new Identifier { Value = field.Id.ToString(), QuoteType = QuoteType.DoubleQuote } };
                    querySpecification.SelectElements.Add(selectScalarExpression);
                }
            }

            var package = entity.AstPackage();
            if (package.Where is BooleanExpression where)
            {
                querySpecification.WhereClause = new WhereClause { SearchCondition = where };
            }

            if (package.Having is BooleanExpression having)
            {
                querySpecification.HavingClause = new HavingClause { SearchCondition = having };
            }

            bool isMatchColumnExpression(SqlFragment e) => e is ColumnReferenceExpression f && f.TableId > 0;
            // The id select elements carry the destination sheet's id, so with a positive id that
            // sheet shows up among the unmarked references.
            var columnExpressions = SqlAbstractSyntaxTree.Corrector.Extract(querySpecification, isMatchColumnExpression).Cast<ColumnReferenceExpression>().ToList();
            var masterId = columnExpressions.Where(e => e.This).Select(e => e.TableId).ToHashSet();
            // Unlike the remote variant, unmarked ids are not reduced by `masterId` here, so a
            // sheet may be joined in both chains.
            var isolIdSet = columnExpressions.Where(e => !e.This).Select(e => e.TableId).ToHashSet();

            querySpecification.FromClause = new FromClause();
            // The destination sheet is always in the FROM list, whether or not a formula column
            // refers to it.
            var isoltabref = new TableReferenceExpression
            {
                This = false,
                TableId = thisDestSheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            isoltabref.MultiPartIdentifier.Identifiers.Add(smastTableIdentifier);

            // The destination's Id column is the key the other unmarked sheets are left-joined on.
            var isolFirstColumnExpression = new ColumnReferenceExpression
            {
                This = false,
                TableId = thisDestSheet.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            isolFirstColumnExpression.MultiPartIdentifier.Identifiers.Add(smastTableIdentifier);
            isolFirstColumnExpression.MultiPartIdentifier.Identifiers.Add(columnIdentifier);
            // The destination's own id is removed so it isn't joined to itself, and candidates
            // come from all sheets with the flag set to false, while the master chain below uses
            // the owner's sheets and true.
            var isolAndSubordinatedJoinedTable = BuildTableLeftJoin(isoltabref, isolIdSet.Where(e => e != thisDestSheet.Id).OrderBy(e => e), dataSheets, isolFirstColumnExpression, columnIdentifier, false);

            querySpecification.FromClause.TableReferences.Add(isolAndSubordinatedJoinedTable);

            var masteref = new TableReferenceExpression
            {
                This = true,
                TableId = thisMasterSheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            masteref.MultiPartIdentifier.Identifiers.Add(destTableIdentifier);

            var masterFirstColumnExpression = new ColumnReferenceExpression
            {
                This = true,
                TableId = thisMasterSheet.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            masterFirstColumnExpression.MultiPartIdentifier.Identifiers.Add(destTableIdentifier);
            masterFirstColumnExpression.MultiPartIdentifier.Identifiers.Add(columnIdentifier);

            // The second FROM entry is the Master sheet left-joined with the other sheets
            // referenced as `This`, in ascending id order.
            var masterAndIsolJoinedTable = BuildTableLeftJoin(masteref, masterId.Where(e => e != thisMasterSheet.Id).OrderBy(e => e), allSheetEntities, masterFirstColumnExpression, columnIdentifier, true);

            querySpecification.FromClause.TableReferences.Add(masterAndIsolJoinedTable);

            var whereConditions = new List<BooleanExpression>();
            if (querySpecification.WhereClause?.SearchCondition is BooleanExpression parserWhereCondition)
            {
                if (parserWhereCondition is BooleanParenthesisExpression parenthetic)
                {
                    whereConditions.Add(parenthetic);
                }
                else
                {
                    whereConditions.Add(new BooleanParenthesisExpression { Expression = parserWhereCondition });
                }
            }

            // The filter compares the master's Id column, not the destination's, with `@RID`.
            var filteringByEntityId = new BooleanComparisonExpression
            {
                ComparisonType = BooleanComparisonType.Equals,
                FirstExpression = masterFirstColumnExpression,
                SecondExpression = new VariableReference { Name = "@RID" }
            };
            whereConditions.Add(filteringByEntityId);

            // Here the id filter is always present, so the WHERE clause is always set; an existing
            // clause object is updated in place.
            var whereClause = querySpecification.WhereClause ?? new WhereClause();
            whereClause.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(whereConditions, true);
            if (whereClause != querySpecification.WhereClause)
            {
                querySpecification.WhereClause = whereClause;
            }

            // The query is wrapped in a statement so callers get a complete SELECT to render and
            // run with `@RID` bound.
            return new SelectStatement { QueryExpression = querySpecification };
        }
    }
}
