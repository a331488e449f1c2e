/*
 * Builds SELECT statement trees for a write formula, one listing the destination records to add
 * and one listing the destination records to delete, for a single source record. Both methods find
 * the source master sheet through the formula's Owner and the destination sheet through its
 * TargetId. Each then starts a DISTINCT query and copies the formula's Where and Having
 * expressions into it. It collects every column reference with a positive TableId to learn which
 * other sheets must be joined. The FROM clause gets two chains from BuildTableLeftJoin,
 * destination side first and then source master. Finally the existing filter is combined with a
 * comparison of the source master's id column against the @RID variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    internal partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        /// <summary>
        /// Returns a DISTINCT select whose first column is the destination master's id column,
        /// followed by one column per formula column that maps to a field of the destination sheet,
        /// aliased by that field's Id.
        /// </summary>
        private SqlStatement BuildAddRecordExpression(WriteFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> dataSheets)
        {
            // The generated id column name is used for the destination master and, further down,
            // for the source master too.
            var factory = DbContextProvider.GetService<INameGeneratorFactory>();

            var generator = factory.CreateObjectNameGenerator();
            var destRidColumnName = generator.GenerateNormalizedColumnName(DefinedColumn.Id);

            // Get data sheet entity for this context and destination context.
            var userAsmSheets = dataSheets.Where(e => e.Owner == entity.Owner).ToList();
            // First throws if the owner has no master sheet or the target id is unknown, so
            // dataSheets must contain the source owner's master, the target sheet and the target
            // owner's master.
            var thisMasterSheet = userAsmSheets.First(e => e.Type == (int)DataSheetType.Master);
            var destSheet = dataSheets.First(e => e.Id == entity.TargetId);
            // The target sheet may be a child sheet, so its owner's master sheet is looked up
            // separately and used as the row source for destination ids.
            var destMasterSheet = dataSheets.First(e => e.Owner == destSheet.Owner && e.Type == (int)DataSheetType.Master);
            
            // Build FROM clause.
            var thisMasterTableName = new Identifier { Value = thisMasterSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            // Identifiers are double-quoted so table and column names keep their exact spelling
            // and casing in the emitted SQL.
            var destMasterTableName = new Identifier { Value = destMasterSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            var destRidColumn = new Identifier { Value = destRidColumnName, QuoteType = QuoteType.DoubleQuote };

            var queryDestRidExpression = new MultiPartIdentifier();
            queryDestRidExpression.Identifiers.Add(destMasterTableName);
            queryDestRidExpression.Identifiers.Add(destRidColumn);

            // DISTINCT keeps a destination id from appearing more than once when the joins fan
            // out.
            var queryExpression = new QuerySpecification { UniqueRowFilter = UniqueRowFilter.Distinct };
            var selectDestRidExpression = new SelectScalarExpression
            {
                Expression = new ColumnReferenceExpression
                {
                    This = false,
                    TableId = destMasterSheet.Id, ColumnId = 0,
                    MultiPartIdentifier = queryDestRidExpression
                }
            };
            queryExpression.SelectElements.Add(selectDestRidExpression);
            
            // Only formula columns with a parsed expression are considered. Those whose FieldId is
            // not a child of the destination sheet, or whose expression is not a
            // SelectScalarExpression, are skipped without error.
            foreach (var item in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {
                var relatedField = destSheet.Children.FirstOrDefault(e => e.Id == item.FieldId);
                if (relatedField == null) continue;

                if (!(item.AstPackage().Expression is SelectScalarExpression rawSelectExpression)) continue;

                // Each output column is aliased by the destination field's Id, for example field
                // 17 becomes "17", so results map to fields by id rather than by display name.
                rawSelectExpression.ColumnName = new IdentifierOrValueExpression
                {
                    Identifier = new Identifier { Value = relatedField.Id.ToString(), QuoteType = QuoteType.DoubleQuote }
                };
                queryExpression.SelectElements.Add(rawSelectExpression);
            }

            var astPackage = entity.AstPackage();

            // Get this master sheet filter condition.
            var masterSheetCondition = astPackage.Where;
            // A Where or Having part that is missing or not a BooleanExpression is left out of the
            // query.
            if (masterSheetCondition is BooleanExpression booleanMasterSheetCondition)
            {
                queryExpression.WhereClause = new WhereClause { SearchCondition = booleanMasterSheetCondition };
            }

            //Get this master sheet match condition.
            var masterSheetMatch = astPackage.Having;
            if (masterSheetMatch is BooleanExpression booleanMasterSheetMatch)
            {
                queryExpression.HavingClause = new HavingClause { SearchCondition = booleanMasterSheetMatch };
            }

            // Get referenced table ids for fields in conditons and match.
            bool HasColumnReferenceExpression(SqlFragment e) => e is ColumnReferenceExpression c && c.TableId > default(int);
            // Extraction runs over the whole query, select list included, so tables used only
            // inside column expressions are joined as well as those in the conditions.
            var columnReferencesInCondition = SqlAbstractSyntaxTree.Corrector.Extract(queryExpression, HasColumnReferenceExpression)
                .Cast<ColumnReferenceExpression>()
                .ToList();

            // References with This set belong to the source owner's sheets, and the others belong
            // to sheets on the destination side; the two sets feed separate join chains.
            var referencedLocalTables = columnReferencesInCondition
                .Where(e => e.This)
                .Select(e => e.TableId)
                .ToHashSet();

            var referencedRelatedTables = columnReferencesInCondition
                .Where(e => !e.This)
                .Select(e => e.TableId)
                .ToHashSet();

            // Build FROM clause.
            queryExpression.FromClause = new FromClause();

            // LEFT JOIN with all tables involved in the match expression
            if (referencedRelatedTables.Any())
            {
                // This chain is built only when some non-source table is referenced. The
                // destination master is its root, and the other referenced related sheets are
                // left-joined to it.
                var tableReference = new TableReferenceExpression
                {
                    This = false,
                    TableId = destMasterSheet.Id,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                tableReference.MultiPartIdentifier.Identifiers.Add(destMasterTableName);

                // This column reference is the join key handed to BuildTableLeftJoin, the
                // destination master's id column, used to attach each related sheet.
                var matchNullCondition = new ColumnReferenceExpression
                {
                    This = false,
                    TableId = destMasterSheet.Id, ColumnId = 0,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                matchNullCondition.MultiPartIdentifier.Identifiers.Add(destMasterTableName);
                matchNullCondition.MultiPartIdentifier.Identifiers.Add(destRidColumn);

                // The root table is taken out of the join list, and the remaining ids are sorted
                // ascending so the generated SQL is the same for the same formula.
                var destMasterTables = BuildTableLeftJoin(
                    tableReference,
                    referencedRelatedTables.Where(e => e != destMasterSheet.Id).OrderBy(e => e),
                    dataSheets,
                    matchNullCondition,
                    destRidColumn,
                    false);
                // The destination chain goes into the FROM list ahead of the source chain.
                queryExpression.FromClause.TableReferences.Add(destMasterTables);
            }

            // LEFT JOIN with all tables involved in the condition
            var thisTableReference = new TableReferenceExpression
            {
                This = true,
                TableId = thisMasterSheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            // The source master is always the root of the second chain, even when no local sheet
            // is referenced, because the @RID filter below uses its id column.
            thisTableReference.MultiPartIdentifier.Identifiers.Add(thisMasterTableName);

            var thisMatchCondition = new ColumnReferenceExpression
            {
                This = true,
                TableId = thisMasterSheet.Id, ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            thisMatchCondition.MultiPartIdentifier.Identifiers.Add(thisMasterTableName);
            // The source master's id column is addressed with the same generated column name as
            // the destination id.
            thisMatchCondition.MultiPartIdentifier.Identifiers.Add(destRidColumn);

            // Only the source owner's sheets are passed here, so local references are resolved
            // among the owner's own tables.
            var thisMasterTables = BuildTableLeftJoin(
                thisTableReference,
                referencedLocalTables.Where(e => e != thisMasterSheet.Id).OrderBy(e => e),
                userAsmSheets,
                thisMatchCondition,
                destRidColumn,
                true);
            queryExpression.FromClause.TableReferences.Add(thisMasterTables);

            // Build WHERE clause.
            var whereExpressions = new List<BooleanExpression>();

            // The filter set earlier from the formula is read back and wrapped in parentheses
            // unless it already is, so its internal OR or AND grouping survives once it is
            // combined with the record filter.
            if (queryExpression.WhereClause?.SearchCondition is BooleanExpression whereCondition)
            {
                whereExpressions.Add(whereCondition is BooleanParenthesisExpression 
                    ? (BooleanExpression) whereCondition 
                    : new BooleanParenthesisExpression { Expression = whereCondition });
            }

            // Restricts the query to the single source record whose id equals the @RID variable;
            // the value of @RID is not bound here.
            var descCondition = new BooleanComparisonExpression
            {
                ComparisonType = BooleanComparisonType.Equals,
                FirstExpression = thisMatchCondition,
                SecondExpression = new VariableReference { Name = "@RID" }
            };
            whereExpressions.Add(descCondition);

            if (whereExpressions.Any())
            {
                // An existing WhereClause object is reused and only its condition is replaced; a
                // new clause is attached only when the formula had no filter.
                var whereClause = queryExpression.WhereClause ?? new WhereClause();
                // Example: with a formula filter A the final condition combines (A) and the @RID
                // comparison; with no filter only the @RID comparison remains.
                whereClause.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(whereExpressions, true);
                if (!ReferenceEquals(whereClause, queryExpression.WhereClause))
                {
                    queryExpression.WhereClause = whereClause;
                }
            }

            var statement = new SelectStatement
            {
                QueryExpression = queryExpression
            };

            return statement;
        }

        /// <summary>
        /// Returns a DISTINCT select of the target sheet's id column and link-id column, for rows
        /// reached from one source record. Unlike the add query it reads the target sheet directly
        /// rather than its owner's master.
        /// </summary>
        private SqlStatement BuildDeleteRecordExpression(WriteFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> dataSheets)
        {
            var factory = DbContextProvider.GetService<INameGeneratorFactory>();

            var generator = factory.CreateObjectNameGenerator();
            var thisRidColumnName = generator.GenerateNormalizedColumnName(DefinedColumn.Id);
            // Two names are generated here: the id column name is used for the target table and
            // for the source master, and the link-id column name is used only for the second
            // output column.
            var destRidColumnName = generator.GenerateNormalizedColumnName(DefinedColumn.LinkId);

            // Get data sheet entity for this context and destination context.
            var userAsmSheets = dataSheets.Where(e => e.Owner == entity.Owner).ToList();
            var thisMasterSheet = userAsmSheets.First(e => e.Type == (int)DataSheetType.Master);
            // First throws if the target id is not among dataSheets.
            var destSheet = dataSheets.First(e => e.Id == entity.TargetId);
            
            // Build FROM clause.
            var thisMasterTableName = new Identifier { Value = thisMasterSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            var destTableName = new Identifier { Value = destSheet.TableName, QuoteType = QuoteType.DoubleQuote };
            var thisRidColumn = new Identifier { Value = thisRidColumnName, QuoteType = QuoteType.DoubleQuote };
            var destRidColumn = new Identifier { Value = destRidColumnName, QuoteType = QuoteType.DoubleQuote };
            
            var queryRecordIdExpression = new MultiPartIdentifier();
            queryRecordIdExpression.Identifiers.Add(destTableName);
            queryRecordIdExpression.Identifiers.Add(thisRidColumn);

            var queryDestRidExpression = new MultiPartIdentifier();
            queryDestRidExpression.Identifiers.Add(destTableName);
            queryDestRidExpression.Identifiers.Add(destRidColumn);

            // Build SELECT query.
            var queryExpression = new QuerySpecification { UniqueRowFilter = UniqueRowFilter.Distinct };
            // The first output column is the target sheet's own id.
            var selectRecordIdExpression = new SelectScalarExpression
            {
                Expression = new ColumnReferenceExpression
                {
                    This = false,
                    TableId = destSheet.Id, ColumnId = 0,
                    MultiPartIdentifier = queryRecordIdExpression
                }
            };
            // The second output column is the target sheet's link-id column.
            var selectDestRidExpression = new SelectScalarExpression
            {
                Expression = new ColumnReferenceExpression
                {
                    This = false,
                    TableId = destSheet.Id, MultiPartIdentifier = queryDestRidExpression
                }   
            };
            queryExpression.SelectElements.Add(selectRecordIdExpression);
            queryExpression.SelectElements.Add(selectDestRidExpression);

            var astPackage = entity.AstPackage();

            // Get this master sheet filter condition.
            var masterSheetCondition = astPackage.Where;
            // As in the add query, a Where or Having that is missing or not boolean is dropped.
            if (masterSheetCondition is BooleanExpression booleanMasterSheetCondition)
            {
                queryExpression.WhereClause = new WhereClause { SearchCondition = booleanMasterSheetCondition };
            }

            // Get this master sheet match condition.
            var masterSheetMatch = astPackage.Having;
            if (masterSheetMatch is BooleanExpression booleanMasterSheetMatch)
            {
                queryExpression.HavingClause = new HavingClause { SearchCondition = booleanMasterSheetMatch };
            }

            // Get referenced table ids for fields in condition and match.
            bool HasColumnReferenceExpression(SqlFragment e) => e is ColumnReferenceExpression c && c.TableId > default(int);
            // The whole query is searched, so the two output columns add references to the target
            // sheet itself. Those are excluded below because the target is the chain root.
            var columnReferencesInCondition = SqlAbstractSyntaxTree.Corrector.Extract(queryExpression, HasColumnReferenceExpression)
                .Cast<ColumnReferenceExpression>()
                .ToList();

            var referencedLocalTables = columnReferencesInCondition
                .Where(e => e.This)
                .Select(e => e.TableId)
                .ToHashSet();

            // The target sheet is excluded here and again when the join list is passed, since it
            // is already the root of the destination chain.
            var referencedRelatedTables = columnReferencesInCondition
                .Where(e => !e.This && e.TableId != destSheet.Id)
                .Select(e => e.TableId)
                .ToHashSet();

            // Build FROM clause.
            queryExpression.FromClause = new FromClause();
            
            {
                // LEFT JOIN with all tables involved in the match expression
                var tableReference = new TableReferenceExpression
                {
                    This = false,
                    TableId = destSheet.Id,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                // This chain is always built, because the output columns come from the target
                // table even when no other related sheet is referenced.
                tableReference.MultiPartIdentifier.Identifiers.Add(destTableName);

                var matchNullCondition = new ColumnReferenceExpression
                {
                    This = false,
                    TableId = destSheet.Id, ColumnId = 0,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                matchNullCondition.MultiPartIdentifier.Identifiers.Add(destTableName);
                // Related sheets are joined to the target table through its id column.
                matchNullCondition.MultiPartIdentifier.Identifiers.Add(thisRidColumn);

                var destMasterTables = BuildTableLeftJoin(
                    tableReference,
                    referencedRelatedTables.Where(e => e != destSheet.Id).OrderBy(e => e),
                    dataSheets,
                    matchNullCondition,
                    thisRidColumn,
                    false);
                // The target chain goes in first, followed by the source chain, which has the same
                // order as the add query.
                queryExpression.FromClause.TableReferences.Add(destMasterTables);
            }

            // LEFT JOIN with all tables involved in the condition
            var thisTableReference = new TableReferenceExpression
            {
                This = true,
                TableId = thisMasterSheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            thisTableReference.MultiPartIdentifier.Identifiers.Add(thisMasterTableName);

            var thisMatchCondition = new ColumnReferenceExpression
            {
                This = true,
                TableId = thisMasterSheet.Id, ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            thisMatchCondition.MultiPartIdentifier.Identifiers.Add(thisMasterTableName);
            // The source master's id column serves both as the join key for local sheets and as
            // the left side of the @RID comparison.
            thisMatchCondition.MultiPartIdentifier.Identifiers.Add(thisRidColumn);

            var thisMasterTables = BuildTableLeftJoin(
                thisTableReference,
                referencedLocalTables.Where(e => e != thisMasterSheet.Id).OrderBy(e => e),
                userAsmSheets,
                thisMatchCondition,
                thisRidColumn,
                true);
            queryExpression.FromClause.TableReferences.Add(thisMasterTables);

            // Build WHERE clause.
            var whereExpressions = new List<BooleanExpression>();

            // The formula filter is wrapped in parentheses before it is combined, for the same
            // reason as in the add query.
            if (queryExpression.WhereClause?.SearchCondition is BooleanExpression whereCondition)
            {
                whereExpressions.Add(whereCondition is BooleanParenthesisExpression
                    ? (BooleanExpression) whereCondition
                    : new BooleanParenthesisExpression { Expression = whereCondition });
            }

            // Limits the rows to the single source record given by @RID.
            var descCondition = new BooleanComparisonExpression
            {
                ComparisonType = BooleanComparisonType.Equals,
                FirstExpression = thisMatchCondition,
                SecondExpression = new VariableReference { Name = "@RID" }
            };
            whereExpressions.Add(descCondition);

            if (whereExpressions.Any())
            {
                // The existing clause is reused when the formula supplied a filter; otherwise a
                // new one is attached.
                var whereClause = queryExpression.WhereClause ?? new WhereClause();
                whereClause.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(whereExpressions, true);
                if (!ReferenceEquals(whereClause, queryExpression.WhereClause))
                {
                    queryExpression.WhereClause = whereClause;
                }
            }

            // Both methods return a plain SelectStatement; turning these rows into inserts or
            // deletes is left to the caller.
            return new SelectStatement
            {
                QueryExpression = queryExpression
            };
        }
    }
}
