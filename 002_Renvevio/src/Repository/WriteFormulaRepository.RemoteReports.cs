/*
 * Builds the SELECT statements for a write formula's remote reports, one for the add case and one
 * for the delete case, in this part of the WriteFormulaRepository partial class. Both methods take
 * the formula's column and filter expressions from its AstPackage and put the scalar column
 * expressions into a DISTINCT select list, aliased by destination field ids. They copy the WHERE
 * and HAVING conditions, then scan those expressions for column references to decide which tables
 * go into the FROM clause, with the master-rooted part built by BuildTableLeftJoin. Finally they
 * limit the query to one master row through the @RID variable. The two methods differ only in that
 * the delete case keeps just the columns whose Match flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        private SqlStatement BuildAddRemoteReportExpression(
            WriteFormulaEntity entity,
            IReadOnlyCollection<DataSheetEntity> dataSheets,
            DataSheetEntity destsheet
        )
        {
            // The row id column name comes from the name generator rather than a literal, so it
            // matches the normalized name produced for DefinedColumn.Id.
            var nameGenFactory = DbContextProvider.GetService<INameGeneratorFactory>();
            var nameGen = nameGenFactory.CreateObjectNameGenerator();
            var rowIdColumnName = nameGen
                .GenerateNormalizedColumnName(DefinedColumn.Id);

            // Only sheets of the formula's owner can supply the master table and the sheets passed
            // to BuildTableLeftJoin.
            var dataSheetsOfSameOwner = dataSheets
                .Where((DataSheetEntity e) => e.Owner == entity.Owner)
                .ToList();

            // First throws InvalidOperationException if the owner has no master sheet, so one must
            // exist before this is called.
            var thisMasterSheet = dataSheetsOfSameOwner.First((DataSheetEntity e) => e.Type == (int)DataSheetType.Master);

            var destDatasheet = destsheet;
            // Despite its name, this identifier holds the master sheet's table name; it names the
            // left table and qualifies the primary key column below.
            var destTableNameIdentifier = new Identifier()
            {
                Value = thisMasterSheet.TableName,
                QuoteType = QuoteType.DoubleQuote,
            };

            // Holds the destination sheet's table name, which is used only when the expressions
            // reference tables with This set to false.
            var destTableIdentifier = new Identifier()
            {
                Value = destDatasheet.TableName,
                QuoteType = QuoteType.DoubleQuote,
            };

            var destRowIdIdentifier = new Identifier()
            {
                Value = rowIdColumnName,
                QuoteType = QuoteType.DoubleQuote,
            };


            var destRowIdMultiPartIdentifier = new MultiPartIdentifier();
            destRowIdMultiPartIdentifier.Identifiers.Add(destTableIdentifier);
            destRowIdMultiPartIdentifier.Identifiers.Add(destRowIdIdentifier);


            // DISTINCT drops duplicate result rows.
            var querySpec = new QuerySpecification()
            {
                UniqueRowFilter = UniqueRowFilter.Distinct,
            };

            // Columns with no expression are filtered out before the destination field lookup.
            foreach (WriteFormulaFieldEntity item in entity.Columns.Where((WriteFormulaFieldEntity e) => e.AstPackage().Expression != null))
            {
                var destDataSheetField = destDatasheet.Children.FirstOrDefault((DataFieldEntity e) => e.Id == item.FieldId);
                if (destDataSheetField != null)
                {
                    if (item.AstPackage().Expression is SelectScalarExpression elem)
                    {
                        // The alias is the destination field id as double-quoted text, so field id
                        // 42 gives "42", which ties each output column to its destination field.
                        // The alias is set on the object returned by AstPackage(), and that same
                        // object goes into the select list.
                        elem.ColumnName = new IdentifierOrValueExpression() 
                        { 
                            Identifier = new Identifier() 
                            { 
                                Value = destDataSheetField.Id.ToString(),
                                QuoteType = QuoteType.DoubleQuote,
                            } 
                        };
                        querySpec.SelectElements.Add(elem);
                    }
                }
            }

            // A Where or Having value that is not a BooleanExpression becomes null through the as
            // cast, so that clause stays unset.
            var astPackage = entity.AstPackage();
            var whereClauses = astPackage.Where as BooleanExpression;
            if (whereClauses != null)
            {
                querySpec.WhereClause = new WhereClause()
                {
                    SearchCondition = whereClauses,
                };
            }
            var havingClauses = astPackage.Having as BooleanExpression;
            if (havingClauses != null)
            {
                querySpec.HavingClause = new HavingClause()
                {
                    SearchCondition = havingClauses,
                };
            }

            // Extraction runs before the FROM clause and the primary key column exist, so it sees
            // only column references in the select list, WHERE and HAVING. References whose
            // TableId is 0 or less are ignored.
            var columns = SqlAbstractSyntaxTree.Corrector
                .Extract(
                    querySpec, 
                    (SqlFragment e) =>
                    {
                        return e is ColumnReferenceExpression columnReference && columnReference.TableId > 0;
                    }
                )
                .Cast<ColumnReferenceExpression>()
                .ToList();

            // tableIds collects tables referenced with This true; referencedTableIds collects
            // those referenced with This false.
            var tableIds = columns
                .Where((ColumnReferenceExpression e) => e.This == true)
                .Select((ColumnReferenceExpression e) => e.TableId)
                .ToHashSet();

            var referencedTableIds = columns
                .Where((ColumnReferenceExpression e) => e.This == false)
                .Select((ColumnReferenceExpression e) => e.TableId)
                .ToHashSet();

            // This leaves only tables that are referenced solely with This false. For references
            // (true,5), (false,5) and (false,9), tableIds is {5} and referencedTableIds ends as
            // {9}.
            referencedTableIds.ExceptWith(tableIds);


            //destsheet
            querySpec.FromClause = new FromClause();
            // If any such table remains, the destination sheet's table is added as a separate FROM
            // entry that carries This false and the destination sheet's id.
            if (referencedTableIds.Any())
            {
                var item = new TableReferenceExpression()
                {
                    This = false,
                    TableId = destDatasheet.Id,
                    MultiPartIdentifier = new MultiPartIdentifier(),
                };
                item.MultiPartIdentifier.Identifiers.Add(destTableIdentifier);
                querySpec.FromClause.TableReferences.Add(item);
            }

            // The left table and the primary key column both point at the master sheet; the key is
            // the master table name plus the normalized row id column.
            var leftTable = new TableReferenceExpression()
            {
                This = true,
                TableId = thisMasterSheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };
            leftTable.MultiPartIdentifier.Identifiers.Add(destTableNameIdentifier);

            var primaryKeyColumn = new ColumnReferenceExpression()
            {
                This = true,
                TableId = thisMasterSheet.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };
            primaryKeyColumn.MultiPartIdentifier.Identifiers.Add(destTableNameIdentifier);
            primaryKeyColumn.MultiPartIdentifier.Identifiers.Add(destRowIdIdentifier);
            // The master id is removed and the other ids are sorted ascending, so the same set of
            // ids always reaches BuildTableLeftJoin in the same order. Its result is added after
            // any destination entry.
            var joinTable = BuildTableLeftJoin(
                leftTable,
                tableIds
                    .Where((int e) => e != thisMasterSheet.Id) // it's master!
                    .OrderBy((int e) => e),
                dataSheetsOfSameOwner,
                primaryKeyColumn,
                destRowIdIdentifier,
                true
                );
            querySpec.FromClause.TableReferences.Add(joinTable);

            var searchConditions = new List<BooleanExpression>();
            // An existing WHERE condition is wrapped in parentheses unless it is already
            // parenthesised, so its grouping survives the merge. For a = 1 OR b = 2 the list holds
            // (a = 1 OR b = 2) and then the @RID comparison.
            if (querySpec.WhereClause?.SearchCondition != null)
            {
                var expr = querySpec.WhereClause.SearchCondition;
                if (expr is BooleanParenthesisExpression parenthesis)
                {
                    searchConditions.Add(parenthesis);
                }
                else
                {
                    searchConditions.Add(new BooleanParenthesisExpression()
                    {
                        Expression = expr
                    });
                }
            }

            // Keeps only the master row whose row id equals @RID, so that variable must be bound
            // when the statement runs.
            var extraSearchCondition = new BooleanComparisonExpression()
            {
                ComparisonType = BooleanComparisonType.Equals,
                FirstExpression = primaryKeyColumn,
                SecondExpression = new VariableReference() { Name = "@RID" },
            };
            searchConditions.Add(extraSearchCondition);

            // The list always holds the @RID comparison at this point, so the result always has a
            // WHERE clause. An existing clause object is reused with its condition replaced;
            // otherwise a new clause is assigned.
            if (searchConditions.Any())
            {
                var whereCluase = querySpec.WhereClause ?? new WhereClause();
                whereCluase.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(searchConditions, true);
                if (whereCluase != querySpec.WhereClause)
                {
                    querySpec.WhereClause = whereCluase;
                }
            }

            return new SelectStatement()
            {
                QueryExpression = querySpec,
            };
        }

        private SqlStatement BuildDeleteRemoteReportExpression(
            WriteFormulaEntity entity,
            IReadOnlyCollection<DataSheetEntity> dataSheets,
            DataSheetEntity destsheet
        )
        {
            var nameGenFactory = DbContextProvider.GetService<INameGeneratorFactory>();
            var nameGen = nameGenFactory.CreateObjectNameGenerator();
            var rowIdColumnName = nameGen
                .GenerateNormalizedColumnName(DefinedColumn.Id);

            var dataSheetsOfSameOwner = dataSheets
                .Where((DataSheetEntity e) => e.Owner == entity.Owner)
                .ToList();

            // As in the add case, this throws if the owner has no master sheet.
            var thisMasterSheet = dataSheetsOfSameOwner.First((DataSheetEntity e) => e.Type == (int)DataSheetType.Master);

            var destDatasheet = destsheet;
            var destTableNameIdentifier = new Identifier()
            {
                Value = thisMasterSheet.TableName,
                QuoteType = QuoteType.DoubleQuote,
            };

            var destTableIdentifier = new Identifier()
            {
                Value = destDatasheet.TableName,
                QuoteType = QuoteType.DoubleQuote,
            };

            var destRowIdIdentifier = new Identifier()
            {
                Value = rowIdColumnName,
                QuoteType = QuoteType.DoubleQuote,
            };


            var destRowIdMultiPartIdentifier = new MultiPartIdentifier();
            destRowIdMultiPartIdentifier.Identifiers.Add(destTableIdentifier);
            destRowIdMultiPartIdentifier.Identifiers.Add(destRowIdIdentifier);


            var querySpec = new QuerySpecification()
            {
                UniqueRowFilter = UniqueRowFilter.Distinct,
            };

            // A column needs both an expression and Match set. Table ids are later taken from the
            // select list, so leaving out an unmatched column can also drop its tables from the
            // joins.
            foreach (WriteFormulaFieldEntity item in entity.Columns.Where((WriteFormulaFieldEntity e) => e.AstPackage().Expression != null && e.Match))
            {
                var destDataSheetField = destDatasheet.Children.FirstOrDefault((DataFieldEntity e) => e.Id == item.FieldId);
                if (destDataSheetField != null)
                {
                    if (item.AstPackage().Expression is SelectScalarExpression elem)
                    {
                        // The destination field id becomes the double-quoted alias of the output
                        // column, exactly as in the add case.
                        elem.ColumnName = new IdentifierOrValueExpression() 
                            { 
                                Identifier = new Identifier() 
                                { 
                                    Value = destDataSheetField.Id.ToString(),
                                    QuoteType = QuoteType.DoubleQuote,
                                } 
                            };
                        querySpec.SelectElements.Add(elem);
                    }
                }
            }

            var astPackage = entity.AstPackage();
            var whereClauses = astPackage.Where as BooleanExpression;
            if (whereClauses != null)
            {
                querySpec.WhereClause = new WhereClause()
                {
                    SearchCondition = whereClauses,
                };
            }
            var havingClauses = astPackage.Having as BooleanExpression;
            if (havingClauses != null)
            {
                querySpec.HavingClause = new HavingClause()
                {
                    SearchCondition = havingClauses,
                };
            }

            // Only the select elements kept above, plus the WHERE and HAVING conditions, are
            // scanned for column references with a positive TableId.
            var columns = SqlAbstractSyntaxTree.Corrector
                .Extract(
                    querySpec, 
                    (SqlFragment e) =>
                    {
                        return e is ColumnReferenceExpression columnReference && columnReference.TableId > 0;
                    }
                )
                .Cast<ColumnReferenceExpression>()
                .ToList();

            var tableIds = columns
                .Where((ColumnReferenceExpression e) => e.This == true)
                .Select((ColumnReferenceExpression e) => e.TableId)
                .ToHashSet();

            var referencedTableIds = columns
                .Where((ColumnReferenceExpression e) => e.This == false)
                .Select((ColumnReferenceExpression e) => e.TableId)
                .ToHashSet();

            // Tables referenced with This false but never with This true decide whether the
            // destination table gets its own FROM entry.
            referencedTableIds.ExceptWith(tableIds);


            //destsheet
            querySpec.FromClause = new FromClause();
            if (referencedTableIds.Any())
            {
                var item = new TableReferenceExpression()
                {
                    This = false,
                    TableId = destDatasheet.Id,
                    MultiPartIdentifier = new MultiPartIdentifier(),
                };
                item.MultiPartIdentifier.Identifiers.Add(destTableIdentifier);
                querySpec.FromClause.TableReferences.Add(item);
            }

            var leftTable = new TableReferenceExpression()
            {
                This = true,
                TableId = thisMasterSheet.Id,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };
            leftTable.MultiPartIdentifier.Identifiers.Add(destTableNameIdentifier);

            var primaryKeyColumn = new ColumnReferenceExpression()
            {
                This = true,
                TableId = thisMasterSheet.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };
            primaryKeyColumn.MultiPartIdentifier.Identifiers.Add(destTableNameIdentifier);
            primaryKeyColumn.MultiPartIdentifier.Identifiers.Add(destRowIdIdentifier);
            // The master id is excluded and the remaining ids are sorted before being passed on
            // with the owner's sheets, the primary key column and the row id identifier.
            var joinTable = BuildTableLeftJoin(
                leftTable,
                tableIds
                    .Where((int e) => e != thisMasterSheet.Id) // it's master!
                    .OrderBy((int e) => e),
                dataSheetsOfSameOwner,
                primaryKeyColumn,
                destRowIdIdentifier,
                true
                );
            querySpec.FromClause.TableReferences.Add(joinTable);

            var searchConditions = new List<BooleanExpression>();
            if (querySpec.WhereClause?.SearchCondition != null)
            {
                var expr = querySpec.WhereClause.SearchCondition;
                if (expr is BooleanParenthesisExpression parenthesis)
                {
                    searchConditions.Add(parenthesis);
                }
                else
                {
                    searchConditions.Add(new BooleanParenthesisExpression()
                    {
                        Expression = expr
                    });
                }
            }

            // The @RID comparison again limits the result to a single master row, whatever the
            // formula's own WHERE condition matches.
            var extraSearchCondition = new BooleanComparisonExpression()
            {
                ComparisonType = BooleanComparisonType.Equals,
                FirstExpression = primaryKeyColumn,
                SecondExpression = new VariableReference() { Name = "@RID" },
            };
            searchConditions.Add(extraSearchCondition);

            if (searchConditions.Any())
            {
                var whereCluase = querySpec.WhereClause ?? new WhereClause();
                // The parenthesised formula condition and the @RID comparison are merged into one
                // search condition by CombineBooleanExpressions.
                whereCluase.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(searchConditions, true);
                if (whereCluase != querySpec.WhereClause)
                {
                    querySpec.WhereClause = whereCluase;
                }
            }

            return new SelectStatement()
            {
                QueryExpression = querySpec,
            };
        }
    }
}
