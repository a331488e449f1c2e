/*
 * Builds SQL syntax trees for a command entity in one of three shapes: an UPDATE that sets a lock
 * column on the master table, a COUNT(*) query, or a query that returns the master table's RID.
 * Each builder reads the entity's ExpressionContext model to find tables and takes WHERE and
 * HAVING conditions from the entity's AST package. The two SELECT builders collect the tables that
 * columns in those conditions refer to and pass them to BuildFromExpression. They store the
 * resulting FROM clause on both the statement and the package, so building also changes the
 * package. The UPDATE builder instead adds a lock check and an ownership test against a subquery
 * over tb_sys_token, and joins all of its conditions with CombineBooleanExpressions.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renvevio.DomainModels;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    partial class SqlAbstractSyntaxTree : ISqlAbstractSyntaxTree
    {
        /// <summary>
        /// Dispatches on the integer entity.Type, compared with SelfCommandType values cast to int.
        /// Any other value returns null rather than throwing, so callers must handle a null
        /// statement.
        /// </summary>
        public SqlStatement BuildCommandExpression(CommandEntity entity)
        {
            return entity.Type switch
            {
                (int)SelfCommandType.Update => BuildUpdateExpression(entity),
                (int)SelfCommandType.Query => BuildQueryCommandExpression(entity),
                (int)SelfCommandType.Permission => BuildPermissionCommandExpression(entity),
                _ => null
            };
        }

        /// <summary>
        /// Produces UPDATE [master] SET [LOCKSTATE] = '1' WHERE lock check, the package's Where and
        /// an ownership predicate. These conditions are added to one list in that order and
        /// combined at the end.
        /// </summary>
        public UpdateStatement BuildUpdateExpression(CommandEntity entity)
        {
            var specification = new UpdateSpecification();

            // The first model entry of Master type becomes the target. Its TableName and Id are
            // read below without a null check, so the model must contain a master entry or a
            // NullReferenceException follows.
            var table = entity.Attribute<ExpressionContext>().Model.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);

            var target = new Identifier { Value = table.TableName, QuoteType = QuoteType.SquareBracket };
            
            var targetName = new MultiPartIdentifier();

            targetName.Identifiers.Add(target);

            // The target is a single-part bracketed name. Its TableId carries the model id, and
            // This is false here, unlike the owner column further down.
            specification.Target = new TableReferenceExpression { This = false, TableId = table.Id, MultiPartIdentifier = targetName };

            var setters = new List<SetClause>();

            var importantField = new Identifier
            {
                Value = "LOCKSTATE",
                QuoteType = QuoteType.SquareBracket,
            };

            // The lock column has a single-part name with zero table and column ids, so it is left
            // unqualified. This same object is placed both in the SET clause and as the first
            // argument of the function call below. Changing it later changes both places.
            var importantColumn = new ColumnReferenceExpression
            {
                This = false,
                TableId = 0,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };

            importantColumn.MultiPartIdentifier.Identifiers.Add(importantField);

            // The '1' literal carries its own quotes in Value, so the tree holds the SQL text
            // verbatim and no quoting is added here.
            var newImportantValue = new AssignmentSetClause
            {
                Column = importantColumn,
                AssignmentKind = AssignmentKind.Equals,
                NewValue = new StringLiteral
                {
                    Value = "'1'",
                },
            };

            setters.Add(newImportantValue);

            specification.SetClauses = setters;

            // Only rows for which the function call over the lock column and 0 does not give 1 are
            // updated. A row that this statement has already set to 1 therefore fails the check on
            // the next run.
            // The lock column is a bit (SQL Server) or a boolean (PostgreSQL): '1' and '0' are read as either.
            var missingImportantCondition = new BooleanComparisonExpression
            {
                FirstExpression = new FunctionCall
                {
                    FunctionId = 4002,
                    Parameters = new List<ScalarExpression>
                    {
                        importantColumn,
                        new StringLiteral
                        {
                            Value = "'0'",
                        }
                    }
                },
                SecondExpression = new StringLiteral
                {
                    Value = "'1'",
                },
                ComparisonType = BooleanComparisonType.NotEqualToBrackets,
            };
            
            // The package's Where is cast to BooleanExpression and added as it is. Unlike the two
            // SELECT builders, this one does not check it for null before use.
            var defaultWhereConditions = new List<BooleanExpression>
            {
                missingImportantCondition,
                (BooleanExpression)entity.AstPackage().Where
            };

            #region 绑定所有权

            var ownerField = new Identifier
            {
                Value = "RID",
                QuoteType = QuoteType.SquareBracket
            };

            var ownerTable = new Identifier
            {
                Value = table.TableName,
                QuoteType = QuoteType.SquareBracket,
            };

            // The owner column is the two-part name [table].[RID], with This set to true and the
            // master's Id. Its ColumnId of 0 means the column filter used by the SELECT builders
            // would not match it.
            var ownerColumn = new ColumnReferenceExpression
            {
                This = true,
                TableId = table.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };

            ownerColumn.MultiPartIdentifier.Identifiers.Add(ownerTable);
            ownerColumn.MultiPartIdentifier.Identifiers.Add(ownerField);

            var tokenTable = new Identifier
            {
                Value = "tb_sys_token",
                QuoteType = QuoteType.SquareBracket,
            };

            var tokenTableName = new MultiPartIdentifier();

            tokenTableName.Identifiers.Add(tokenTable);

            // The token table is referenced by a bare bracketed name with TableId 0, so it is not
            // tied to any model entry.
            var tokenSource = new TableReferenceExpression {This = false, TableId = 0, MultiPartIdentifier = tokenTableName};

            var targetField = new Identifier
            {
                Value = "target",
                QuoteType = QuoteType.SquareBracket
            };

            var targetColumn = new ColumnReferenceExpression
            {
                This = false,
                TableId = 0,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };
            
            targetColumn.MultiPartIdentifier.Identifiers.Add(targetField);

            var scopeField = new Identifier
            {
                Value = "type",
                QuoteType = QuoteType.SquareBracket
            };

            var scopeColumn = new ColumnReferenceExpression
            {
                This = false,
                TableId = 0,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };
            
            scopeColumn.MultiPartIdentifier.Identifiers.Add(scopeField);

            var expiredField = new Identifier
            {
                Value = "date_expired",
                QuoteType = QuoteType.SquareBracket
            };

            var expiredColumn = new ColumnReferenceExpression
            {
                This = false,
                TableId = 0,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };
            
            expiredColumn.MultiPartIdentifier.Identifiers.Add(expiredField);

            // The subquery returns one column, [target], which the owner RID is tested against in
            // the predicate added below.
            var targetSelector = new SelectScalarExpression
            {
                Expression = targetColumn,
            };

            // The subquery keeps only tokens of individual scope whose expiry column is later than the
            // build-time timestamp. Both conditions go through the same combiner and flag as the
            // outer WHERE.
            var rowsCondition = new List<BooleanExpression>();

            // The scope value is the integer of CredentialType.Report, turned into text for an
            // IntegerLiteral, so the condition reads [type] = that number without quotes.
            rowsCondition.Add(new BooleanComparisonExpression
            {
                FirstExpression = scopeColumn,
                SecondExpression = new IntegerLiteral {Value = ((int) CredentialType.Report).ToString()},
                ComparisonType = BooleanComparisonType.Equals,
            });
            
            // The timestamp is taken when the tree is built, not when the statement runs. It is
            // UTC, as the credentials store their expiry, and formatted in an invariant ISO 8601
            // form. The quotes are embedded in the literal value itself.
            rowsCondition.Add(new BooleanComparisonExpression
            {
                FirstExpression = expiredColumn,
                SecondExpression = new StringLiteral {Value = $"'{DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)}'"},
                ComparisonType = BooleanComparisonType.GreaterThan,
            });

            // The scalar subquery reads as SELECT [target] FROM [tb_sys_token] WHERE the two
            // conditions above. It is built fresh on each call, so each statement carries its own
            // timestamp.
            var rowsExceptionQuery = new ScalarSubquery();

            rowsExceptionQuery.QueryExpression = new QuerySpecification
            {
                FromClause = new FromClause
                {
                    TableReferences = new List<TableReference>
                    {
                        tokenSource,
                    }
                },
                SelectElements = new List<SelectElement>
                {
                    targetSelector,
                },
                WhereClause = new WhereClause
                {
                    SearchCondition = CombineBooleanExpressions(rowsCondition, true),
                },
            };

            // The owner column is the tested expression and the token subquery its value list.
            // NotTokenId and InTokenId are set explicitly on the predicate node as written.
            defaultWhereConditions.Add(new InPredicate
            {
                NotTokenId = 99,
                InTokenId = 83,
                Expression = ownerColumn,
                Subquery = rowsExceptionQuery,
            });
            #endregion
            
            // All three condition groups, in the order lock check, package Where and ownership
            // predicate, go through CombineBooleanExpressions with the same flag used for the
            // subquery.
            specification.WhereClause = new WhereClause
            {
                SearchCondition = CombineBooleanExpressions(defaultWhereConditions, true),
            };

            var trunk = new UpdateStatement {UpdateSpecification = specification};

            return trunk;
        }

        /// <summary>
        /// Builds SELECT COUNT(*) over the package's Where and Having. Each clause is created only
        /// when its condition is non-null, so a package with neither gives an unfiltered count.
        /// </summary>
        public SelectStatement BuildQueryCommandExpression(CommandEntity entity)
        {
            var package = entity.AstPackage();

            var trunk = new QuerySpecification
            {
                SelectElements = new List<SelectElement>
                {
                    new SelectScalarExpression
                    {
                        // COUNT is unquoted with FunctionId 2. Its argument is a bare * held as a
                        // StringLiteral without embedded quotes, unlike the quoted literals in the
                        // UPDATE builder.
                        Expression = new FunctionCall
                        {
                            FunctionName = new Identifier {Value = "COUNT", QuoteType = QuoteType.NotQuoted},
                            FunctionId = 2,
                            Parameters = new List<ScalarExpression>
                            {
                                new StringLiteral {Value = "*"}
                            }
                        }
                    }
                },
                WhereClause = package.Where == null ? null : new WhereClause { SearchCondition = (BooleanExpression)package.Where },
                HavingClause = package.Having == null ? null : new HavingClause { SearchCondition = (BooleanExpression)package.Having }
            };

            var context = entity.Attribute<ExpressionContext>();

            // Extract scans the assembled tree, so Where and Having must be attached before this
            // call. Only column references with both ids above zero count. For example, columns
            // with TableId 3 and 5 and positive ColumnIds give the set {3, 5}, while a column with
            // ColumnId 0 is skipped.
            var expressions = _corrector.Extract(trunk, node => node is ColumnReferenceExpression column && column.TableId > 0 && column.ColumnId > 0).OfType<ColumnReferenceExpression>().ToList();

            var tables = expressions.Select(e => e.TableId).ToHashSet();

            var relations = new List<TableRelationEntity>();

            // Each referenced model entry becomes a TableSourceEntity with Id 0. Its TableId,
            // TableName and NativeName are copied from the entry's Id, TableName and Name.
            var axiles = context.Model.Where(e => tables.Contains(e.Id)).Select(
                e => new TableSourceEntity
                {
                    Id = 0,
                    TableId = e.Id,
                    TableName = e.TableName,
                    NativeName = e.Name,
                }).ToList();

            // An empty relations list, the referenced tables, the whole model and the entity's Id
            // are passed. The resulting clause is then shared by the statement and package.From,
            // so both refer to the same FROM object.
            var fromClause = BuildFromExpression(relations, axiles, context.Model.ToList(), entity.Id);

            trunk.FromClause = fromClause;
            
            package.From = fromClause;

            return new SelectStatement { QueryExpression = trunk };
        }

        /// <summary>
        /// Builds SELECT [master].[RID] over the package's Where and Having, then derives its FROM
        /// the same way as the count query but with a wider table set.
        /// </summary>
        public SelectStatement BuildPermissionCommandExpression(CommandEntity entity)
        {
            var context = entity.Attribute<ExpressionContext>();

            // The master entry must match both the entity's Owner and the Master type. It is read
            // below without a null check.
            var master = context.Model.FirstOrDefault(e => e.Owner == entity.Owner && e.Type == (int)DataSheetType.Master);

            var ownerTable = new Identifier
            {
                Value = master.TableName,
                QuoteType = QuoteType.SquareBracket,
            };

            var ownerField = new Identifier
            {
                Value = "RID",
                QuoteType = QuoteType.SquareBracket
            };

            // This column has ColumnId 0, so the Extract filter below never picks it up. That is
            // why the master is added to the table set explicitly by its Id.
            var ownerColumn = new ColumnReferenceExpression
            {
                This = true,
                TableId = master.Id,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };

            ownerColumn.MultiPartIdentifier.Identifiers.Add(ownerTable);
            ownerColumn.MultiPartIdentifier.Identifiers.Add(ownerField);

            var package = entity.AstPackage();

            var trunk = new QuerySpecification
            {
                SelectElements = new List<SelectElement>
                {
                    new SelectScalarExpression
                    {
                        Expression = ownerColumn,
                    }
                },
                WhereClause = package.Where == null ? null : new WhereClause { SearchCondition = (BooleanExpression)package.Where },
                HavingClause = package.Having == null ? null : new HavingClause { SearchCondition = (BooleanExpression)package.Having }
            };

            var expressions = _corrector.Extract(trunk, node => node is ColumnReferenceExpression column && column.TableId > 0 && column.ColumnId > 0).OfType<ColumnReferenceExpression>().ToList();

            var tables = expressions.Select(e => e.TableId).ToHashSet();

            var relations = new List<TableRelationEntity>();

            // A model entry is kept if its Owner equals the entity's TemplateId, if a condition
            // column refers to it, or if it is the master. A table that meets several of these
            // appears once, since each entry is tested once.
            var axiles = context.Model.Where(e => e.Owner == entity.TemplateId || tables.Contains(e.Id) || e.Id == master.Id).ToList();

            var projections = axiles.Select(
                e => new TableSourceEntity
                {
                    Id = 0,
                    TableId = e.Id,
                    TableName = e.TableName,
                    NativeName = e.Name,
                }).ToList();

            // Unlike the count query, the fourth argument here is the filtered axiles list, not
            // the whole model.
            var fromClause = BuildFromExpression(relations, projections, axiles, entity.Id);

            trunk.FromClause = fromClause;

            package.From = fromClause;
            
            return new SelectStatement { QueryExpression = trunk };
        }

        /// <summary>
        /// Builds [left].[RID] = [right].[RID] with the given table ids and ColumnId 0. For
        /// example, (3, "A", 5, "B") yields [A].[RID] = [B].[RID], with TableIds 3 and 5.
        /// </summary>
        private static BooleanExpression BuildDefaultRidJoinCondition(int leftId, string left, int rightId, string right)
        {
            var smallTag = new Identifier
            {
                Value = "RID",
                QuoteType = QuoteType.SquareBracket,
            };

            var lhs = new Identifier
            {
                Value = left,
                QuoteType = QuoteType.SquareBracket,
            };

            var rhs = new Identifier
            {
                Value = right,
                QuoteType = QuoteType.SquareBracket
            };

            var id1 = new ColumnReferenceExpression
            {
                This = false,
                TableId = leftId,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };
            
            id1.MultiPartIdentifier.Identifiers.Add(lhs);
            id1.MultiPartIdentifier.Identifiers.Add(smallTag);
            
            var id2 = new ColumnReferenceExpression
            {
                This = false,
                TableId = rightId,
                ColumnId = 0,
                MultiPartIdentifier = new MultiPartIdentifier(),
            };
            
            // The same RID Identifier object ends both multi-part names, so editing it on one side
            // would change the other.
            id2.MultiPartIdentifier.Identifiers.Add(rhs);
            id2.MultiPartIdentifier.Identifiers.Add(smallTag);

            return new BooleanComparisonExpression
            {
                FirstExpression = id1,
                SecondExpression = id2,
                ComparisonType = BooleanComparisonType.Equals
            };
        }
    }
}
