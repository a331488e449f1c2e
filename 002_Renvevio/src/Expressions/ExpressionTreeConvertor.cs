/*
 * Rewrites table and column ids inside SQL syntax trees according to old-to-new id maps, editing
 * the nodes in place. Convert stores the maps in fields, visits each SqlFragment among the given
 * nodes and then clears the fields. The visit overrides read those fields only during that call,
 * so one instance should not run two conversions at once. Only references flagged This have their
 * ids replaced, but ORDER BY items and select aliases that carry a column id as text are rewritten
 * too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Visitor;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    /// <summary>
    /// SqlFragment 的替代表達式轉換程式
    /// </summary>
    internal class ExpressionTreeConvertor : SqlBaseFragmentVisitor, IExpressionTreeConvertor
    {
        private IList<DataSheetEntity> _dataSheets;
        private IReadOnlyDictionary<int, int> _tableMapping;
        private IReadOnlyDictionary<int, int> _columnMapping;

        public ExpressionTreeConvertor(IExpressionFragmentSerializer serializer)
        {
            Serializer = serializer;
        }

        public IExpressionFragmentSerializer Serializer { get; }

        public void Convert(
            IReadOnlyDictionary<int, int> sheetMap,
            IReadOnlyDictionary<int, int> fieldMap,
            IList<DataSheetEntity> dataSheets,
            params object[] nodes
        )
        {
            _tableMapping = sheetMap;
            _columnMapping = fieldMap;
            _dataSheets = dataSheets;

            // Objects that are not SqlFragment are skipped, and a null map turns off that kind of
            // remapping.
            var fragments = nodes.OfType<SqlFragment>();

            foreach (var node in fragments)
            {
                Visit(node);
            }

            _tableMapping = null;
            _columnMapping = null;
            _dataSheets = null;
        }

        public void Convert(
            IReadOnlyDictionary<int, int> sheetMap,
            IReadOnlyDictionary<int, int> fieldMap,
            IList<DataSheetEntity> dataSheets,
            IEnumerable<object> nodes
        )
        {
            _tableMapping = sheetMap;
            _columnMapping = fieldMap;

            var fragments = nodes.OfType<SqlFragment>();

            foreach (var node in fragments)
            {
                Visit(node);
            }

            _tableMapping = null;
            _columnMapping = null;
            _dataSheets = null;
        }

        public override void ExplicitVisit(ColumnReferenceExpression node)
        {
            // References not flagged This are only walked into; a This reference is remapped
            // instead, and its children are not visited.
            if (!node.This)
            {
                base.ExplicitVisit(node);
                return;
            }

            // An id is replaced only when the map contains it and the new id is positive. With
            // TableId 5, a map of 5 to 12 gives 12, while a map of 5 to 0, or no entry for 5,
            // keeps 5.
            if (node.TableId > 0 && _tableMapping != null)
            {
                if (_tableMapping.TryGetValue(node.TableId, out var newTableId))
                {
                    if (newTableId > 0 && newTableId != node.TableId)
                    {
                        node.TableId = newTableId;
                    }
                }

            }

            if (node.ColumnId > 0 && _columnMapping != null)
            {
                if (_columnMapping.TryGetValue(node.ColumnId, out var newColumnId))
                {
                    if (newColumnId > 0 && newColumnId != node.ColumnId)
                    {
                        node.ColumnId = newColumnId;
                    }
                }

            }

        }
        public override void ExplicitVisit(TableReferenceExpression node)
        {
            if (!node.This)
            {
                base.ExplicitVisit(node);
                return;
            }

            if (node.TableId > 0 && _tableMapping != null)
            {
                if (_tableMapping.TryGetValue(node.TableId, out var newTableId))
                {
                    if (newTableId > 0 && newTableId != node.TableId)
                    {
                        node.TableId = newTableId;
                    }
                }

            }

        }


        /// <summary>
        /// Handles an ORDER BY item written as a single identifier that holds a column id as its
        /// text while ColumnId is 0.
        /// </summary>
        public override void ExplicitVisit(ExpressionWithSortOrder node)
        {
            if (_columnMapping != null)
            {
                if (node.Expression is ColumnReferenceExpression e1)
                {
                    // ORDER BY 0
                    if (e1.ColumnId == 0 && e1.MultiPartIdentifier.Identifiers.Count == 1)
                    {
                        var identifier = e1.MultiPartIdentifier.Identifiers.First();
                        // With a map of 7 to 31, the identifier text 7 becomes 31. Text that is
                        // not numeric or not mapped is left as it is, and in both cases the item
                        // is not walked any further.
                        if (int.TryParse(identifier.Value, out var columnId)
                             && _columnMapping.TryGetValue(columnId, out var newColumnId))
                        {
                            identifier.Value = newColumnId.ToString();
                        }
                        return;
                    }

                }
            }

            // Other sort items, and every item when no column map is set, are walked normally so
            // the references inside them are remapped.
            base.ExplicitVisit(node);

        }

        public override void ExplicitVisit(SelectScalarExpression node)
        {
            var colName = node.ColumnName?.Identifier?.Value;
            // A select alias that parses as an integer is treated as a column id; unlike the
            // reference visits, the mapped value is written here even when it is 0 or negative.
            if (!string.IsNullOrEmpty(colName) && int.TryParse(colName.AsSpan(), out var columnId))
            {
                if (_columnMapping?.ContainsKey(columnId) == true)
                {
                    node.ColumnName.Identifier.Value = _columnMapping[columnId].ToString();
                }

            }

            // The aliased expression is still walked, so its references are remapped as well.
            base.ExplicitVisit(node);
        }
    }

}
