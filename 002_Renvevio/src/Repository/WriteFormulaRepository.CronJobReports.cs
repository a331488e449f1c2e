/*
 * Builds SELECT statements against a destination sheet's table by merging a write formula's AST
 * pieces (WHERE, HAVING, FROM) with columns chosen from that table. The three builders share one
 * path. Each resolves the normalized Id column name and creates a DISTINCT query specification,
 * then copies the formula's clauses into it. Each then collects the column references whose table
 * is not among the formula's sources and, if any exist, appends the destination table (or a
 * left-join chain from BuildTableLeftJoin) to the FROM clause. Finally the WHERE condition is
 * parenthesized and rebuilt through CombineBooleanExpressions, and the query is returned as an
 * unexecuted SelectStatement.
 */
using Zennemex.Renvevio;
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        #region CronJobreport

        /// <summary>
        /// Selects the distinct Id and LinkId pairs of the destination table that satisfy the
        /// formula's conditions. Unlike the two report builders, it always uses the left-join chain
        /// when more than one non-source table is referenced, with no check on the sheet type.
        /// </summary>
        private SqlStatement BuildDeleteCronJobRecordExpression(WriteFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> outerDataSheets, DataSheetEntity destSheet)
        {
            // The name generator turns the defined Id and LinkId columns into the physical column
            // names used in the destination table.
            var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            var columnPKey = nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id);
            var columnFKey = nameGenerator.GenerateNormalizedColumnName(DefinedColumn.LinkId);

            // Every identifier is square-bracket quoted, so table and column names are emitted as
            // [name] in the generated SQL.
            var destTable = new Identifier
            {
                Value = destSheet.TableName,
                QuoteType = QuoteType.SquareBracket
            };
            var objectName = new Identifier
            {
                Value = columnPKey,
                QuoteType = QuoteType.SquareBracket
            };
            var refColumnName = new Identifier
            {
                Value = columnFKey,
                QuoteType = QuoteType.SquareBracket
            };
            // Two-part identifiers render as [table].[column], which keeps the key columns
            // unambiguous once other tables are joined into FROM.
            var pkeyMpi = new MultiPartIdentifier();
            pkeyMpi.Identifiers.Add(destTable);
            pkeyMpi.Identifiers.Add(objectName);

            var fkeyMpi = new MultiPartIdentifier();
            fkeyMpi.Identifiers.Add(destTable);
            fkeyMpi.Identifiers.Add(refColumnName);

            // DISTINCT collapses the duplicates that a join to several rows of another table would
            // otherwise produce for one destination row.
            var qs = new QuerySpecification { UniqueRowFilter = UniqueRowFilter.Distinct };
            // The key column reference carries the destination sheet's Id as its TableId, so the
            // extraction below counts it like any other column reference.
            var selectPkey = new SelectScalarExpression
            {
                Expression = new ColumnReferenceExpression
                {
                    This = false,
                    TableId = destSheet.Id,
                    ColumnId = 0,
                    MultiPartIdentifier = pkeyMpi
                }
            };

            var selectFkey = new SelectScalarExpression
            {
                Expression = new ColumnReferenceExpression
                {
                    This = false,
                    TableId = destSheet.Id,
                    MultiPartIdentifier = fkeyMpi
                }
            };
            qs.SelectElements.Add(selectPkey);
            qs.SelectElements.Add(selectFkey);


            // The formula's WHERE, HAVING and FROM are taken from its AST package only when each
            // is present with the expected type; a missing part leaves that clause unset on the
            // query.
            var expressionPackage = entity.AstPackage();
            if (expressionPackage.Where is BooleanExpression where)
            {
                qs.WhereClause = new WhereClause
                {
                    SearchCondition = where
                };
            }

            if (expressionPackage.Having is BooleanExpression having)
            {
                qs.HavingClause = new HavingClause
                {
                    SearchCondition = having
                };
            }

            if (expressionPackage.From is FromClause fromClause)
            {
                qs.FromClause = fromClause;
            }

            // Each source must be a TableSourceEntity, or this cast throws InvalidCastException;
            // the resulting ids mark the tables the formula's FROM already supplies.
            var outerTableIds = entity.Sources.Select(x => ((TableSourceEntity)x).TableId).ToList();

            // Only column references with a positive TableId are collected, so references with a
            // zero or negative table id never trigger a join.
            Func<SqlFragment, bool> bind = (SqlFragment e) =>
            {
                return e is ColumnReferenceExpression o && o.TableId > 0;
            };
            var corrector = SqlAbstractSyntaxTree.Corrector.Extract(qs, bind).Cast<ColumnReferenceExpression>().ToList();
            // The ids of referenced tables not already in the formula's sources, without
            // duplicates. This includes the destination sheet itself whenever its id is not a
            // source, because the selected key columns point at it.
            var joinTableIds = corrector.Where(e => !outerTableIds.Contains(e.TableId)).Select(e => e.TableId).ToHashSet();

            // The appended reference is added to the existing FROM clause, so this step relies on
            // the formula package having supplied one.
            if (joinTableIds.Any())
            {
                var targetTable = new TableReferenceExpression
                {
                    This = false,
                    TableId = destSheet.Id,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                targetTable.MultiPartIdentifier.Identifiers.Add(destTable);

                // The join predicate is the destination table's Id column, passed to
                // BuildTableLeftJoin together with the column identifier.
                var predicate = new ColumnReferenceExpression
                {
                    This = false,
                    TableId = destSheet.Id,
                    ColumnId = 0,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                predicate.MultiPartIdentifier.Identifiers.Add(destTable);
                predicate.MultiPartIdentifier.Identifiers.Add(objectName);
                // With one foreign table (normally the destination itself) the bare table is
                // added. With more, the destination id is removed and the rest are sorted
                // ascending before joining. For example, ids {7, 12, 4} with destination 7 pass 4,
                // then 12.
                var targetTableRef = joinTableIds.Count > 1 ? BuildTableLeftJoin(targetTable, joinTableIds.Where(e => e != destSheet.Id).OrderBy(e => e), outerDataSheets, (ScalarExpression)predicate, objectName, false) : (TableReference)targetTable;
                qs.FromClause.TableReferences.Add(targetTableRef);
            }

            // The WHERE condition is normalized into a parenthesized boolean so that combining it
            // cannot change precedence when it contains OR.
            var conditionParts = new List<BooleanExpression>();
            if (qs.WhereClause?.SearchCondition != null)
            {
                var searchCondition = qs.WhereClause.SearchCondition;
                // An expression that is already parenthesized is kept as is rather than wrapped a
                // second time.
                if (searchCondition is BooleanParenthesisExpression boolExp)
                {
                    conditionParts.Add(boolExp);
                }
                else
                {
                    conditionParts.Add(new BooleanParenthesisExpression
                    {
                        Expression = searchCondition
                    });
                }
            }
            // With no WHERE condition, the list stays empty and the query keeps no WHERE clause at
            // all.
            if (conditionParts.Any())
            {
                qs.WhereClause ??= new WhereClause();
                // Passing true to CombineBooleanExpressions selects the combining mode used by all
                // three builders; here the list holds at most one part.
                qs.WhereClause.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(conditionParts, true);
            }

            var stmt = new SelectStatement
            {
                QueryExpression = qs
            };
            return stmt;
        }

        /// <summary>
        /// Selects the destination rows a report removal concerns. A sheet of Type 3 (the case the
        /// code calls transposed) selects its matched column expressions; any other sheet selects
        /// the Id column.
        /// </summary>
        private SqlStatement BuildDeleteCronJobReportExpression(WriteFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> outerDataSheets, DataSheetEntity destSheet)
        {
            var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            var columnPKey = nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id);

            var destTable = new Identifier
            {
                Value = destSheet.TableName,
                QuoteType = QuoteType.SquareBracket
            };
            var objectName = new Identifier
            {
                Value = columnPKey,
                QuoteType = QuoteType.SquareBracket
            };
            var pkeyMpi = new MultiPartIdentifier();
            pkeyMpi.Identifiers.Add(destTable);
            pkeyMpi.Identifiers.Add(objectName);

            var qs = new QuerySpecification { UniqueRowFilter = UniqueRowFilter.Distinct };
            // The Type value 3 is compared directly; only this value switches the select list and
            // disables the join chain below.
            var isTransposed = destSheet.Type == 3;
            if (isTransposed)
            {
                // Only columns flagged Match that also have an expression are selected in the
                // transposed case.
                foreach (var item in entity.Columns.Where(e => e.AstPackage().Expression != null && e.Match))
                {
                    // Columns whose FieldId does not match a child field of the destination sheet
                    // are skipped silently.
                    var field = destSheet.Children.FirstOrDefault(e => e.Id == item.FieldId);
                    if (field != null)
                    {
                        if (item.AstPackage().Expression is SelectScalarExpression scalarExp)
                        {
                            // Each selected expression gets the target field's id as its alias.
                            // This sets ColumnName on the expression object that the column's
                            // package returns, so the column's own expression is altered as well.
                            scalarExp.ColumnName = new IdentifierOrValueExpression
                            {
                                Identifier = new Identifier
                                {
                                    Value = field.Id.ToString(),
                                    QuoteType = QuoteType.SquareBracket
                                }
                            };
                            qs.SelectElements.Add(scalarExp);
                        }
                    }
                }
            }
            else
            {
                var selectPkey = new SelectScalarExpression
                {
                    Expression = new ColumnReferenceExpression
                    {
                        This = false,
                        TableId = destSheet.Id,
                        ColumnId = 0,
                        MultiPartIdentifier = pkeyMpi
                    }
                };
                qs.SelectElements.Add(selectPkey);
            }

            // From here on, the steps match the record builder: copy the formula's clauses, detect
            // the referenced tables not among its sources, and normalize WHERE.
            var expressionPackage = entity.AstPackage();
            if (expressionPackage.Where is BooleanExpression where)
            {
                qs.WhereClause = new WhereClause
                {
                    SearchCondition = where
                };
            }

            if (expressionPackage.Having is BooleanExpression having)
            {
                qs.HavingClause = new HavingClause
                {
                    SearchCondition = having
                };
            }

            if (expressionPackage.From is FromClause fromClause)
            {
                qs.FromClause = fromClause;
            }

            var outerTableIds = entity.Sources.Select(x => ((TableSourceEntity)x).TableId).ToList();

            Func<SqlFragment, bool> bind = (SqlFragment e) =>
            {
                return e is ColumnReferenceExpression o && o.TableId > 0;
            };
            var corrector = SqlAbstractSyntaxTree.Corrector.Extract(qs, bind).Cast<ColumnReferenceExpression>().ToList();
            var joinTableIds = corrector.Where(e => !outerTableIds.Contains(e.TableId)).Select(e => e.TableId).ToHashSet();

            // As in the record builder, any foreign table reference appends the destination table
            // to the formula's FROM clause.
            if (joinTableIds.Any())
            {
                var targetTable = new TableReferenceExpression
                {
                    This = false,
                    TableId = destSheet.Id,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                targetTable.MultiPartIdentifier.Identifiers.Add(destTable);
                TableReference targetTableRef = targetTable;
                // Transposed sheets always add only the bare destination table. Other sheets use
                // the left-join chain once more than one foreign table id is found.
                if (!isTransposed && joinTableIds.Count > 1)
                {
                    var predicate = new ColumnReferenceExpression
                    {
                        This = false,
                        TableId = destSheet.Id,
                        ColumnId = 0,
                        MultiPartIdentifier = new MultiPartIdentifier()
                    };
                    predicate.MultiPartIdentifier.Identifiers.Add(destTable);
                    predicate.MultiPartIdentifier.Identifiers.Add(objectName);
                    targetTableRef = BuildTableLeftJoin(targetTable, joinTableIds.Where(e => e != destSheet.Id).OrderBy(e => e), outerDataSheets, (ScalarExpression)predicate, objectName, false);
                }
                qs.FromClause.TableReferences.Add(targetTableRef);
            }

            // The WHERE condition is wrapped in parentheses if needed and recombined in the same
            // way as in the record builder.
            var conditionParts = new List<BooleanExpression>();
            if (qs.WhereClause?.SearchCondition != null)
            {
                var searchCondition = qs.WhereClause.SearchCondition;
                if (searchCondition is BooleanParenthesisExpression boolExp)
                {
                    conditionParts.Add(boolExp);
                }
                else
                {
                    conditionParts.Add(new BooleanParenthesisExpression
                    {
                        Expression = searchCondition
                    });
                }
            }
            if (conditionParts.Any())
            {
                qs.WhereClause ??= new WhereClause();
                qs.WhereClause.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(conditionParts, true);
            }

            var stmt = new SelectStatement
            {
                QueryExpression = qs
            };
            return stmt;
        }

        /// <summary>
        /// Builds the select that supplies values for report rows. Every column with an expression
        /// that maps to a child field of the destination sheet is selected, whatever its Match
        /// flag, and aliased by the field id.
        /// </summary>
        private SqlStatement BuildAddCronJobReportExpression(WriteFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> outerDataSheets, DataSheetEntity destSheet)
        {
            var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
            var columnPKey = nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id);

            // destSheetTable refers to the same object as destSheet; both names are used below.
            var destSheetTable = destSheet;
            var destTable = new Identifier
            {
                Value = destSheetTable.TableName,
                QuoteType = QuoteType.SquareBracket
            };
            var objectName = new Identifier
            {
                Value = columnPKey,
                QuoteType = QuoteType.SquareBracket
            };
            // DISTINCT keeps rows of identical values from producing duplicate report rows.
            var qs = new QuerySpecification { UniqueRowFilter = UniqueRowFilter.Distinct };
            // Here the Type check only affects the join choice; the select list is the same for
            // every sheet type.
            var isTransposed = destSheet.Type == 3;
            // Columns without an expression, without a matching child field, or whose expression
            // is not a SelectScalarExpression add nothing to the select list.
            foreach (var item in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {
                var field = destSheetTable.Children.FirstOrDefault(e => e.Id == item.FieldId);
                if (field != null)
                {
                    if (item.AstPackage().Expression is SelectScalarExpression scalarExp)
                    {
                        // The alias is the field id as a bracketed string, for example [15] for
                        // field 15. Like the removal builder, this mutates the column's package
                        // expression.
                        scalarExp.ColumnName = new IdentifierOrValueExpression
                        {
                            Identifier = new Identifier
                            {
                                Value = field.Id.ToString(),
                                QuoteType = QuoteType.SquareBracket
                            }
                        };
                        qs.SelectElements.Add(scalarExp);
                    }
                }
            }

            // The formula's clauses are copied onto the query only when each exists with the
            // expected type.
            var expressionPackage = entity.AstPackage();
            if (expressionPackage.Where is BooleanExpression where)
            {
                qs.WhereClause = new WhereClause
                {
                    SearchCondition = where
                };
            }

            if (expressionPackage.Having is BooleanExpression having)
            {
                qs.HavingClause = new HavingClause
                {
                    SearchCondition = having
                };
            }

            if (expressionPackage.From is FromClause fromClause)
            {
                qs.FromClause = fromClause;
            }

            // Source table ids are read through the same cast to TableSourceEntity, which throws
            // for any other source type.
            var outerTableIds = entity.Sources.Select(x => ((TableSourceEntity)x).TableId).ToList();

            Func<SqlFragment, bool> bind = (SqlFragment e) =>
            {
                return e is ColumnReferenceExpression o && o.TableId > 0;
            };
            var corrector = SqlAbstractSyntaxTree.Corrector.Extract(qs, bind).Cast<ColumnReferenceExpression>().ToList();
            // Referenced table ids not among the sources, deduplicated; a HashSet gives the count
            // that the join choice below depends on.
            var joinTableIds = corrector.Where(e => !outerTableIds.Contains(e.TableId)).Select(e => e.TableId).ToHashSet();

            if (joinTableIds.Any())
            {
                var targetTable = new TableReferenceExpression
                {
                    This = false,
                    TableId = destSheet.Id,
                    MultiPartIdentifier = new MultiPartIdentifier()
                };
                targetTable.MultiPartIdentifier.Identifiers.Add(destTable);
                TableReference targetTableRef = targetTable;
                // The left-join chain is built only for non-transposed sheets that reference more
                // than one foreign table.
                if (!isTransposed && joinTableIds.Count > 1)
                {
                    var predicate = new ColumnReferenceExpression
                    {
                        This = false,
                        TableId = destSheet.Id,
                        ColumnId = 0,
                        MultiPartIdentifier = new MultiPartIdentifier()
                    };
                    predicate.MultiPartIdentifier.Identifiers.Add(destTable);
                    predicate.MultiPartIdentifier.Identifiers.Add(objectName);
                    // The ascending order of the remaining ids makes the join sequence depend only
                    // on their values, not on where they appear in the query.
                    targetTableRef = BuildTableLeftJoin(targetTable, joinTableIds.Where(e => e != destSheet.Id).OrderBy(e => e), outerDataSheets, (ScalarExpression)predicate, objectName, false);
                }
                // The chosen reference is appended after the formula's own table references in
                // FROM.
                qs.FromClause.TableReferences.Add(targetTableRef);
            }

            // The WHERE condition is parenthesized unless it already is, then rebuilt through
            // CombineBooleanExpressions.
            var conditionParts = new List<BooleanExpression>();
            if (qs.WhereClause?.SearchCondition != null)
            {
                var searchCondition = qs.WhereClause.SearchCondition;
                if (searchCondition is BooleanParenthesisExpression boolExp)
                {
                    conditionParts.Add(boolExp);
                }
                else
                {
                    conditionParts.Add(new BooleanParenthesisExpression
                    {
                        Expression = searchCondition
                    });
                }
            }
            if (conditionParts.Any())
            {
                qs.WhereClause ??= new WhereClause();
                qs.WhereClause.SearchCondition = SqlAbstractSyntaxTree.CombineBooleanExpressions(conditionParts, true);
            }

            // The statement is only built here; the caller runs or renders it.
            var stmt = new SelectStatement
            {
                QueryExpression = qs
            };
            return stmt;
        }
        #endregion
    }
}
