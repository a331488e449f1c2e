/*
 * Translates stored relation and query-formula entities into SQL syntax-tree nodes.
 * CombineRelation folds table relations into one nested join chain, and BuildBaseQueryCommand
 * builds the select, filter, top and ordering parts of a query from a formula.
 * BuildPlainQueryCommand and BuildMatchQueryCommand wrap that base query; the match variant runs
 * automatic or manual matching first. Both then call AttachMissingReferenceTable, which adds any
 * referenced tables absent from the FROM clause. It also writes the formula's InputParam and
 * TriggerFields from the finished query, so it must run after every other change to the query.
 */
using Zennemex.Renvevio.Sql.Ast;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    partial class SqlAbstractSyntaxTree : ISqlAbstractSyntaxTree
    {
        /// <summary>
        /// Returns null for an empty collection; otherwise a list that always holds exactly one
        /// element, the outermost join of a left-deep chain.
        /// </summary>
        private List<QualifiedJoin> CombineRelation(ICollection<TableRelationEntity> collection)
        {
            if (!(collection.FirstOrDefault() is TableRelationEntity entry))
                return null;

            // passedRelations holds ids of relations already placed; hashSet holds ids of tables
            // already in the chain, starting with both sides of the first entry.
            var passedRelations = new HashSet<int>(collection.Count) { entry.Id };
            var hashSet = new HashSet<int?>(collection.Count * 2) { entry.LeftTableId, entry.RightTableId };
            var collection1 = new List<QualifiedJoin>();

            // The first entry becomes the innermost join whatever its operator, with its own
            // condition as the ON clause.
            var qualifiedJoin = new QualifiedJoin { QualifiedJoinType = TranslateJoinOperator(entry.Operator) };
            var identifier1 = new Identifier { Value = entry.LeftTableName, QuoteType = QuoteType.DoubleQuote };
            qualifiedJoin.FirstTableReference = new TableReferenceExpression
            {
                TableId = entry.LeftTableId,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            (qualifiedJoin.FirstTableReference as TableReferenceExpression).MultiPartIdentifier.Identifiers.Add(identifier1);
            var identifier2 = new Identifier { Value = entry.RightTableName, QuoteType = QuoteType.DoubleQuote };
            qualifiedJoin.SecondTableReference = new TableReferenceExpression
            {
                TableId = entry.RightTableId,
                MultiPartIdentifier = new MultiPartIdentifier()
            };
            (qualifiedJoin.SecondTableReference as TableReferenceExpression).MultiPartIdentifier.Identifiers.Add(identifier2);
            qualifiedJoin.SearchCondition = (BooleanExpression)entry.AstPackage().Condition;

            collection1.Add(qualifiedJoin);

            // Relations are taken in operator order, inner joins first, then the two outer kinds;
            // relations with any other operator are never picked here as the join that adds a
            // table.
            var operations = new string[] { "==", "*=", "=*" };
            var collection2 = new List<BooleanExpression>();
            foreach (var operation in operations)
            {
                foreach (var item in collection.Where(item => item.Operator.Equals(operation)))
                {
                    // Clears the conditions left over from the previous item, since each item that
                    // adds a table starts a new join.
                    collection2.Clear();
                    if (passedRelations.Contains(item.Id))
                        continue;

                    var leftContains = hashSet.Contains(item.LeftTableId);
                    var rightContains = hashSet.Contains(item.RightTableId);
                    // Stays 0 when both tables are already joined or neither is; such an item adds
                    // no join in this pass and is not marked as passed.
                    int? availableTableId = 0;

                    if (leftContains && !rightContains)
                    {
                        qualifiedJoin = new QualifiedJoin { QualifiedJoinType = TranslateJoinOperator(item.Operator) };
                        var identifier = new Identifier { Value = item.RightTableName, QuoteType = QuoteType.DoubleQuote };
                        var tableReference = new TableReferenceExpression
                        {
                            TableId = item.RightTableId,
                            MultiPartIdentifier = new MultiPartIdentifier()
                        };
                        tableReference.MultiPartIdentifier.Identifiers.Add(identifier);
                        qualifiedJoin.SecondTableReference = tableReference;
                        collection2.Add((BooleanExpression)item.AstPackage().Condition);
                        hashSet.Add(item.RightTableId);
                        passedRelations.Add(item.Id);
                        availableTableId = item.RightTableId;
                    }
                    else if (rightContains && !leftContains)
                    {
                        qualifiedJoin = new QualifiedJoin { QualifiedJoinType = TranslateJoinOperator(item.Operator) };
                        identifier1 = new Identifier { Value = item.LeftTableName, QuoteType = QuoteType.DoubleQuote };
                        var tableReference = new TableReferenceExpression
                        {
                            TableId = item.LeftTableId,
                            MultiPartIdentifier = new MultiPartIdentifier()
                        };
                        tableReference.MultiPartIdentifier.Identifiers.Add(identifier1);
                        qualifiedJoin.SecondTableReference = tableReference;
                        collection2.Add((BooleanExpression)item.AstPackage().Condition);
                        hashSet.Add(item.LeftTableId);
                        passedRelations.Add(item.Id);
                        availableTableId = item.LeftTableId;
                    }

                    // Only runs when the item added a new table to the chain.
                    if (availableTableId > 0)
                    {
                        // Pulls in every unplaced relation, of any operator, that links the new
                        // table to a table already in the chain, so its condition joins the same
                        // ON clause. For example, after adding C, an unplaced A–C relation is
                        // folded in when A is already joined.
                        foreach (var rn4 in collection.Where(relation => !passedRelations.Contains(relation.Id)))
                        {
                            if (rn4.LeftTableId != availableTableId || !hashSet.Contains(rn4.RightTableId))
                                if (rn4.RightTableId != availableTableId || !hashSet.Contains(rn4.LeftTableId))
                                    continue;

                            collection2.Add((BooleanExpression)rn4.AstPackage().Condition);
                            passedRelations.Add(rn4.Id);
                        }

                        // Passing true to CombineBooleanExpressions merges all gathered conditions
                        // into one search condition.
                        qualifiedJoin.SearchCondition = CombineBooleanExpressions(collection2, true);
                        // Nests the chain built so far as the left side of the new join. For
                        // example, A⋈B followed by a left-outer B–C relation becomes (A⋈B) LEFT
                        // JOIN C.
                        qualifiedJoin.FirstTableReference = collection1.First();
                        collection1.Clear();
                        collection1.Add(qualifiedJoin);
                    }
                }
            }

            return collection1;
        }

        private QualifiedJoinType TranslateJoinOperator(string type)
        {
            switch (type)
            {
                case "==":
                    return QualifiedJoinType.Inner;
                case "*=":
                    return QualifiedJoinType.LeftOuter;
                case "=*":
                    return QualifiedJoinType.RightOuter;
                // Any other operator string falls back to a left outer join.
                default:
                    return QualifiedJoinType.LeftOuter;
            }
        }

        /// <summary>
        /// Keeps only column references with a positive ColumnId and drops every other fragment. An
        /// id is kept when it is first added to innerKeySet (This references) or to trrigerSet
        /// (other references, or This references whose id is already in innerKeySet).
        /// </summary>
        private static List<SqlFragment> DistinctColumnReferenceExpression(IEnumerable<SqlFragment> fragments)
        {
            var trrigerSet = new HashSet<int>(10);
            var innerKeySet = new HashSet<int>(10);
            var list = new List<SqlFragment>(10);

            foreach (var item in fragments)
            {
                if (!(item is ColumnReferenceExpression column) || column.ColumnId <= 0)
                    continue;

                if (column.This && innerKeySet.Add(column.ColumnId))
                    list.Add(item);
                else if (trrigerSet.Add(column.ColumnId))
                    list.Add(item);
            }

            return list;
        }

        /// <summary>
        /// Builds the SELECT core from the formula's syntax package without attaching tables or
        /// computing triggers.
        /// </summary>
        private static QuerySpecification BuildBaseQueryCommand(QueryFormulaEntity entity)
        {
            var astPackage = entity.AstPackage();

            var result = new QuerySpecification
            {
                UniqueRowFilter = entity.Distinct ? UniqueRowFilter.Distinct : UniqueRowFilter.NotSpecified,
                FromClause = (FromClause)astPackage.From,
                WhereClause = astPackage.Where is null ? null : new WhereClause { SearchCondition = (BooleanExpression)astPackage.Where },
                HavingClause = astPackage.Having is null ? null : new HavingClause { SearchCondition = (BooleanExpression)astPackage.Having },
            };

            // TOP is emitted only when ShowFirstN is set and TopValue is positive.
            if (entity.ShowFirstN && entity.TopValue > 0)
            {
                result.TopRowFilter = new TopRowFilter { Expression = new IntegerLiteral { Value = entity.TopValue.ToString() } };
            }

            var orderByElements = new List<ExpressionWithSortOrder>();
            // Columns whose package has no expression are left out of both the select list and the
            // ordering.
            foreach (var item in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {
                var expression = item.AstPackage().Expression as SelectScalarExpression;
                // Each select element is aliased by its FieldId in double quotes, so a FieldId of
                // 42 gives the alias "42".
                expression.ColumnName = new IdentifierOrValueExpression { Identifier = new Identifier { Value = item.FieldId.ToString(), QuoteType = QuoteType.DoubleQuote } };
                result.SelectElements.Add(expression);

                // OrderBy -1 sorts descending and 1 ascending; any other value adds no ordering.
                if (item.OrderBy == -1 || item.OrderBy == 1)
                {
                    var mutiPartIdentifier = new MultiPartIdentifier();
                    mutiPartIdentifier.Identifiers.Add(expression.ColumnName.Identifier);

                    var order = item.OrderBy == -1 ? SortOrder.Descending : SortOrder.Ascending;
                    var orderBy = new ExpressionWithSortOrder
                    {
                        SortOrder = order,
                        Expression = new ColumnReferenceExpression { This = false, TableId = 0, ColumnId = 0, MultiPartIdentifier = mutiPartIdentifier },
                    };

                    orderByElements.Add(orderBy);
                }
            }

            if (orderByElements.Any())
            {
                result.OrderByClause = new OrderByClause();
                result.OrderByClause.OrderByElements.AddRange(orderByElements);
            }

            return result;
        }

        private SelectStatement BuildPlainQueryCommand(QueryFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> dataSheets)
        {
            var command = BuildBaseQueryCommand(entity);
            AttachMissingReferenceTable(entity, command, dataSheets);

            // A plain query has no matching, so any stored match fields are cleared.
            entity.MatchFields = string.Empty;
            return new SelectStatement { QueryExpression = command };
        }

        private SelectStatement BuildMatchQueryCommand(QueryFormulaEntity entity, IReadOnlyCollection<DataSheetEntity> dataSheets)
        {
            var command = BuildBaseQueryCommand(entity);

            if (entity.AutoMatch)
                BuildAutomaticMatchingQuery(entity, command, dataSheets);
            else
                BuildManualMatchingQuery(entity, command, dataSheets);

            // Runs after the matching step, so every column reference in the query at that point
            // is considered.
            AttachMissingReferenceTable(entity, command, dataSheets);
            return new SelectStatement { QueryExpression = command };
        }

        private void AttachMissingReferenceTable(QueryFormulaEntity entity, QuerySpecification query, IReadOnlyCollection<DataSheetEntity> dataSheets)
        {
            // Finds table references already in FROM that carry This and a positive TableId.
            Func<SqlFragment, bool> query1 = node => node is TableReferenceExpression column && column.This && column.TableId > 0;

            var tables = _corrector.Extract(query.FromClause, query1).OfType<TableReferenceExpression>().ToList();
            Func<SqlFragment, bool> func2 = node => node is ColumnReferenceExpression column && column.This && column.TableId > 0 && column.ColumnId > 0;

            // Scans the whole query, FROM clause included, for This column references with
            // positive table and column ids.
            var collection = _corrector.Extract(query, func2).OfType<ColumnReferenceExpression>().ToList();

            var tableSet = tables.Select(e => e.TableId).ToHashSet();

            // Each missing table id is handled once. Ids with no matching data sheet, and sheets
            // of RemoteMaster type, are not added.
            foreach (var tableId in collection.Where(e => !tableSet.Contains(e.TableId)).Select(e => e.TableId).ToHashSet())
            {
                var item = dataSheets.FirstOrDefault(e => e.Id == tableId);
                if (item != null && item.Type != (int)DataSheetType.RemoteMaster)
                {
                    var identifier = new Identifier { Value = item.TableName, QuoteType = QuoteType.DoubleQuote };
                    var tableReference = new TableReferenceExpression
                    {
                        This = true,
                        TableId = item.Id,
                        MultiPartIdentifier = new MultiPartIdentifier()
                    };
                    tableReference.MultiPartIdentifier.Identifiers.Add(identifier);

                    query.FromClause.TableReferences.Add(tableReference);
                }
            }

            var context = entity.Attribute<ExpressionContext>();

            // Ids of model children with a positive NormalizedId are reserved and excluded from
            // both InputParam and TriggerFields.
            var reservedSet = context.Model.SelectMany(e => e.Children.Where(a => a.NormalizedId > 0).Select(b => b.Id)).ToHashSet();
            // Maps each referenced table id to its distinct non-reserved column ids.
            var collection2 = collection.GroupBy(t => t.TableId).ToDictionary(e => e.Key, e => e.Where(f => !reservedSet.Contains(f.ColumnId)).Select(f => f.ColumnId).Distinct().ToList());

            var flatten = entity.Sources.Where(e => e.InputBinding != null).SelectMany(e => e.InputBinding.Variables).Where(e => e.FromField > 0).Select(e => e.FromField.Value).ToList();
            if (flatten.Any())
            {
                // First throws if the owner has no RemoteMaster sheet, but only when some input
                // binding variable has a FromField.
                var dataSheet = dataSheets.First(e => e.Owner == entity.Owner && e.Type == (int)DataSheetType.RemoteMaster);
                var collection3 = collection2.TryGetValue(dataSheet.Id, out var temp) ? temp : new List<int>();

                // Bound FromField ids are appended after the existing ids without removing
                // duplicates.
                collection3.AddRange(flatten);
                collection2[dataSheet.Id] = collection3;
            }

            // Serialized as a JSON object keyed by table id, for example {"12":[3,7]}.
            entity.InputParam = JsonConvert.SerializeObject(collection2);

            var triggerFields = new HashSet<int>(10);
            // The predicate records column ids as Extract evaluates it, so triggerFields fills
            // through this side effect and Extract's result is not used.
            func2 = node => node is ColumnReferenceExpression column && column.This && column.TableId > 0 && column.ColumnId > 0 && !reservedSet.Contains(column.ColumnId) && triggerFields.Add(column.ColumnId);
            if (query.WhereClause != null)
                _corrector.Extract(query.WhereClause, func2);

            if (query.HavingClause != null)
                _corrector.Extract(query.HavingClause, func2);

            // Gives a comma-separated list of distinct non-reserved column ids from WHERE and
            // HAVING, for example "3,7", or an empty string when there are none.
            entity.TriggerFields = string.Join(',', triggerFields);
        }
    }
}
