using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    internal partial class SqlAbstractSyntaxTree : ISqlAbstractSyntaxTree
    {
        private readonly ILogger _logger;
        private readonly ISqlAbstractSyntaxParser _parser;
        private readonly IExpressionTreeCorrector _corrector;
        private readonly IExpressionFragmentSerializer _serializer;
        private readonly IDbContextProvider _provider;
        private IExpressionTreeTranslator _translator;
        private IExpressionTreeResolver _expressionTreeResolver;



        /***********************************************************************
        *
        *   C O N S T R U C T O R
        *
        ***********************************************************************/
        public SqlAbstractSyntaxTree(ILogger<SqlAbstractSyntaxTree> logger, ISqlAbstractSyntaxParser parser, IExpressionTreeCorrector corrector, IExpressionFragmentSerializer serializer, IDbContextProvider provider)
        {
            _logger = logger;
            _parser = parser;
            _corrector = corrector;
            _serializer = serializer;
            _provider = provider;
        }



        /***********************************************************************
        *
        *   PUBLIC METHODS
        *
        ***********************************************************************/
        public ExpressionContext CreateContext()
        {
            return new ExpressionContext(_provider);
        }



        /***********************************************************************
        *
        *   PROPERTIES
        *
        ***********************************************************************/
        public IExpressionTreeTranslator Translator => _translator ?? (_translator = _provider.Context.GetService<IExpressionTreeTranslator>());

        public IExpressionTreeCorrector Corrector =>  _corrector;

        public IExpressionFragmentSerializer Serializer => _serializer;

        public ISqlAbstractSyntaxParser Parser => _parser;

        public IExpressionTreeResolver Resolver => _expressionTreeResolver ?? (_expressionTreeResolver = _provider.Context.GetService<IExpressionTreeResolver>());




        public byte[] CompressToXmlBinary<T>(T fragment) where T : class, new()
        {
            return _serializer.CompressToXmlBinary(fragment);
        }

        public T DecompressFromXmlBinary<T>(byte[] bytes) where T : class, new()
        {
            return _serializer.DecompressFromXmlBinary<T>(bytes);
        }



        /// <summary>
        /// Returns the column references whose source field is missing or whose numeric kind
        /// differs from the destination at the same position.
        /// </summary>
        public IList<SqlFragment> CheckComplexFieldMapping<T>(IList<T> list, Func<T, ColumnReferenceExpression> selector, IList<DataFieldEntity> source, IList<DataFieldEntity> dest)
        {
            List<SqlFragment> fragments = new List<SqlFragment>();

            for(int i=0;i< list.Count;i++)
            {
                // Columns are paired by position with dest, so entries beyond the end of dest are
                // ignored.
                if(dest.Count <= i )
                {
                    break;
                }

                T k = list.ElementAt(i);

                ColumnReferenceExpression p = selector(k);
                // Entries with no column or a column id of zero or below are not checked.
                if (p == null || p.ColumnId <= 0)
                {
                    continue;
                }

                DataFieldEntity pSourceColumn = source.FirstOrDefault(e => e.Id == p.ColumnId);
                // A column that is missing from source is reported as a mismatch.
                if (pSourceColumn == default)
                {
                    fragments.Add(p);
                    continue;
                }


                DataFieldEntity pDestColumn = dest.ElementAt(i);
                // Only number and currency destinations must match the source base type exactly;
                // other types are not checked.
                switch (pDestColumn.BaseType)
                {
                    case (int)DataFieldType.Integer:
                    case (int)DataFieldType.Numeric:
                        if (pSourceColumn.BaseType != pDestColumn.BaseType)
                        {
                            fragments.Add(p);
                        }
                        break;
                }
            }

            return fragments;
        }

        /// <summary>
        /// Builds the FROM clause: no source gives a placeholder table, one source gives that table
        /// alone, and more than one are joined through the relations and data-sheet links.
        /// </summary>
        public FromClause BuildFromExpression(List<TableRelationEntity> relations, List<TableSourceEntity> sources, IList<DataSheetEntity> dataSheets, int id)
        {
            Stopwatch watch;
            int nonSystemId;
            FromClause fromNode;
            List<TableReference> tables;
            List<int> ids;
            List<TableRelationEntity> pRelations;

            watch = new Stopwatch();
            watch.Start();

            nonSystemId = int.MinValue;

            fromNode = new FromClause();
            if (!sources.Any())
            {
                // With no sources the clause still needs a table, so it falls back to a fixed
                // temporary system table.
                fromNode.TableReferences.Add(new TableReferenceExpression() { TableId = 0, This = false, MultiPartIdentifier = new MultiPartIdentifier() });

                ((TableReferenceExpression)fromNode.TableReferences.First()).MultiPartIdentifier.Identifiers.Add(new Identifier() { Value = "tb_sys_temporary", QuoteType = QuoteType.DoubleQuote });

                return fromNode;
            }
            else if (sources.Count == 1)
            {
                TableSourceEntity source = sources.First();

                Identifier id1 = new Identifier() { Value = source.TableName, QuoteType = QuoteType.DoubleQuote };
                MultiPartIdentifier ids1 = new MultiPartIdentifier();
                ids1.Identifiers.Add(id1);

                fromNode.TableReferences.Add(new TableReferenceExpression() { This = false, TableId = source.TableId, MultiPartIdentifier = ids1 });

                return fromNode;
            }
            else
            {                      
                pRelations = new List<TableRelationEntity>(relations);
                // Each data-sheet link becomes an equals relation whose right side is the sheet's
                // table. Ids continue upward from the given id, one per link, so they do not clash
                // with stored relation ids as long as the caller passes a value above them.
#if FOREIGN_DATA_LAYER // sheet links (DataSheetEntity.TableId, DataSheetRelations, Formula) exist in another
                // entity model only; here every join comes from the given relations.
                pRelations.AddRange(dataSheets.Where(e => e.TableId != default).SelectMany(d => d.DataSheetRelations,
                    (k, m) => new TableRelationEntity { 
                        Condition = k.Formula,
                        Id = ++id,
                        LeftTableId = m.RightTableId,
                        LeftTableName = m.RightTableName,
                        Operator = "==",
                        RightTableId = k.TableId,
                        RightTableName = k.TableName,
                    }));
#endif

                // Parses every condition up front so the single-relation branch below can use the
                // parsed tree and only falls back to parsing the text again.
                pRelations.ForEach(p1 =>
                {
                    var package = p1.AstPackage();
                    package.Condition ??= string.IsNullOrWhiteSpace(p1.Condition) ? null : _parser.Parse(p1.Condition, (int)ParserRuleType.SearchCondition);
                });

                //  remote repetition about all relation ids and sum up relation in pairs
                HashSet<int> checkedIds = new HashSet<int>(pRelations.Count);
                var pairs = new Dictionary<int, List<TableRelationEntity>>();

                foreach (TableRelationEntity p in pRelations)
                {
                    if (checkedIds.Contains(p.Id))
                    {
                        continue;
                    }

                    // A relation with no condition is skipped and produces no join.
                    if (string.IsNullOrWhiteSpace(p.Condition))
                    {
                        checkedIds.Add(p.Id);
                        continue;
                    }

                    List<TableRelationEntity> relationPairs = new List<TableRelationEntity>() { p };

                    // The list grows inside the loop, so relations added here are searched for
                    // further relations that share their condition, until no new one turns up.
                    for (int i = 0; i < relationPairs.Count; i++)
                    {
                        TableRelationEntity part = relationPairs.ElementAt(i);

                        foreach (TableRelationEntity otherPart in pRelations.Where(e => e.Condition == part.Condition))
                        {
                            if (relationPairs.Contains(otherPart, Equality<TableRelationEntity>.CreateComparer(r => r.Id)))
                            {
                                continue;
                            }
                            // Marked as seen before the direction checks, so a skipped duplicate
                            // is not later taken as the start of its own group.
                            checkedIds.Add(otherPart.Id);

                            // A relation joining the same two tables, in either direction, is only
                            // marked as seen and adds no second join.
                            if (part.LeftTableId == otherPart.LeftTableId && part.RightTableId == otherPart.RightTableId)
                            {
                                continue;
                            }

                            if (part.RightTableId == otherPart.LeftTableId && part.LeftTableId == otherPart.RightTableId)
                            {
                                continue;
                            }

                            relationPairs.Add(otherPart);
                        }
                    }

                    checkedIds.Add(p.Id);
                    pairs.Add(p.Id, relationPairs);
                }

                tables = new List<TableReference>();
                foreach (KeyValuePair<int, List<TableRelationEntity>> relationPairs in pairs)
                {
                    if (relationPairs.Value.Count == 1)
                    {
                        //  only one relation
                        TableRelationEntity relation = relationPairs.Value.First();

                        QualifiedJoin join = new QualifiedJoin { QualifiedJoinType = TranslateJoinOperator(relation.Operator) };
                        Identifier leftId = new Identifier() { Value = relation.LeftTableName, QuoteType = QuoteType.DoubleQuote };

                        Identifier rightId = new Identifier() { Value = relation.RightTableName, QuoteType = QuoteType.DoubleQuote };

                        TableReferenceExpression leftRefExp = new TableReferenceExpression { TableId = relation.LeftTableId, MultiPartIdentifier = new MultiPartIdentifier() };

                        leftRefExp.MultiPartIdentifier.Identifiers.Add(leftId);

                        join.FirstTableReference = leftRefExp;

                        TableReferenceExpression rightRefExp = new TableReferenceExpression { TableId = relation.RightTableId, MultiPartIdentifier = new MultiPartIdentifier() };

                        rightRefExp.MultiPartIdentifier.Identifiers.Add(rightId);

                        join.SecondTableReference = rightRefExp;

                        join.SearchCondition = relation.AstPackage().Condition as BooleanExpression
                            ?? (BooleanExpression)_parser.Parse(relation.Condition, (int)ParserRuleType.SearchCondition);

                        tables.Add(join);
                    }
                    else
                    {
                        // Relations sharing one condition are merged into a chain of joins; an
                        // empty result adds nothing.
                        List<QualifiedJoin> joins = CombineRelation(relationPairs.Value);
                        if (joins.Any())
                        {
                            tables.AddRange(joins);
                        }
                    }
                }

                //  obtain all tableId used by combined relations
                List<TableReference> copyOfTables = new List<TableReference>(tables);

                //  merge from and join
                FromClause mergedNode = new FromClause();
                mergedNode.TableReferences.AddRange(tables);

                // Gathers every table reference inside the joins so that sources already joined
                // are not listed again.
                _corrector.ExtractFragment(mergedNode, VisitorMode.TraverseTableReference, out List<SqlFragment> fragments);

                ids  = new List<int>();
                if (fragments.Any())
                {               
                    foreach(SqlFragment fragment in fragments)
                    {
                        if(fragment is TableReferenceExpression expression)
                        {
                            ids.Add(expression.TableId);
                        }
                    }
                }

                // Sources that no relation reaches are added as separate entries after the joins.
                foreach (TableSourceEntity source in sources.Where(e => !ids.Contains(e.TableId)))
                {
                    Identifier id1 = new Identifier() { Value = source.TableName, QuoteType = QuoteType.DoubleQuote };
                    MultiPartIdentifier ids1 = new MultiPartIdentifier();
                    ids1.Identifiers.Add(id1);

                    TableReferenceExpression exp = new TableReferenceExpression() { This = false, TableId = source.TableId, MultiPartIdentifier = ids1 };

                    copyOfTables.Add(exp);
                }

                fromNode.TableReferences = copyOfTables;
                return fromNode;
            }
        }



        /// <summary>
        /// Builds the select statement with distinct or all rows, filters, sorting, and a group by
        /// taken from the select list. Each column alias is the column Id as text.
        /// </summary>
        public SelectStatement BuildQueryExpression(DataSpecListEntity entity)
        {
            IExpressionPackage pkg = entity.AstPackage();
            var specification = new QuerySpecification()
            {
                UniqueRowFilter = entity.Distinct == true ? UniqueRowFilter.Distinct : UniqueRowFilter.All,
                FromClause = (FromClause)pkg.From,
                WhereClause = pkg.Where == null ? default(WhereClause) : new WhereClause { SearchCondition = (BooleanExpression)pkg.Where },
                HavingClause = pkg.Having == null ? default(HavingClause) : new HavingClause { SearchCondition = (BooleanExpression)pkg.Having },
            };

            var sortable = new List<ExpressionWithSortOrder>();

            HashSet<int> sets = new HashSet<int>(entity.Columns.Count);

            foreach (DataSpecListFieldEntity item in entity.Columns.Where(e => ((IExpressionPackage)e.AstPackage()).Expression != null))
            {
                int keyId = item.Id;
                if (!sets.Add(item.Id))
                {
                    // A duplicate Id gets the next number above the largest key used so far, so
                    // column aliases stay unique; ids 4, 7, 4 become aliases 4, 7, 8.
                    keyId = sets.Max() + 1;
                    sets.Add(keyId);
                }

                SelectScalarExpression selectElement = (SelectScalarExpression)((IExpressionPackage)item.AstPackage()).Expression;

                selectElement.ColumnName = new IdentifierOrValueExpression() { Identifier = new Identifier() { Value = keyId.ToString(), QuoteType = QuoteType.DoubleQuote } };

                specification.SelectElements.Add(selectElement);

                // Keeps the alias in step with the column Id if the Id is reassigned later, for
                // example after the entity is saved. The handler is added on every build and is
                // never removed.
                item.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
                {
                    if (sender == item)
                    {
                        if (args?.PropertyName == nameof(DataSpecListFieldEntity.Id))
                        {
                            selectElement.ColumnName.Identifier.Value = item.Id.ToString();
                        }
                    }
                };

                if (item.SortOrder == -1 || item.SortOrder == 1)
                {
                    MultiPartIdentifier identifiers = new MultiPartIdentifier();
                    identifiers.Identifiers.Add(selectElement.ColumnName.Identifier);

                    // The sort refers to the select alias by name rather than to a table column,
                    // so TableId and ColumnId are zero; -1 sorts descending, 1 ascending, any
                    // other value leaves the column unsorted.
                    var order = new ExpressionWithSortOrder { SortOrder = item.SortOrder == -1 ? SortOrder.Descending : SortOrder.Ascending ,Expression = new ColumnReferenceExpression() { This = false, TableId = 0, ColumnId = 0, MultiPartIdentifier = identifiers} };
                    sortable.Add(order);
                }
            }

            if (sortable.Any())
            {
                specification.OrderByClause = new OrderByClause();
                specification.OrderByClause.OrderByElements.AddRange(sortable);
            }

            // Only the select list is searched here, so column references in the where, having or
            // order by clauses do not end up in the group by.
            QuerySpecification extractSpec = new QuerySpecification() { SelectElements = specification.SelectElements };

            // Columns that sit outside an aggregate in the select list become the group by; when
            // nothing is found, no group by clause is set.
            if (_corrector.ExtractFragment(extractSpec, VisitorMode.SubQuerySpecification, out List<SqlFragment> extraction) > 0)
            {
                if (extraction != default && extraction.Any())
                {
                    var groupFragments = new GroupByClause();

                    // Each column appears in the group by only once, even if the select list uses
                    // it several times.
                    foreach (SqlFragment fragment in DistinctColumnReferenceExpression(extraction))
                    {
                        groupFragments.GroupingSpecifications.Add(new ExpressionGroupingSpecification { Expression = (ScalarExpression)(ColumnReferenceExpression)fragment });
                    }

                    specification.GroupByClause = groupFragments;
                }
            }

            var queryExpression = new SelectStatement() { QueryExpression = specification };

            return queryExpression;
        }
    }
}
