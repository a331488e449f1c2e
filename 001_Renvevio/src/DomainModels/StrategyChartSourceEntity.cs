/*
 * Describes one data source of a strategy chart. It combines query settings (distinct, top value,
 * filter forms, referenced fields) with display settings such as styles, size, scrolling, speed
 * and page size. A private wrapper, created once by ExpressionInfo() and then cached, reads the
 * entity's properties directly to expose the Master and Filter expressions and the Columns and
 * Relations lists. Sources, SortOrders and Action sit alongside these but are not reached through
 * the wrapper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Renvevio.DomainModels
{

    public class StrategyChartSourceEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public int ChartId { get; set; }
        public bool Distinct { get; set; }
        public int TopValue { get; set; }
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        public byte[] AstFilter { get; set; }
        public byte[] AstQuery { get; set; }
        public string ReferenceFields { get; set; }
        public string IndexId { get; set; }
        public string TitleStyle { get; set; }
        public string TextStyle { get; set; }
        public string Size { get; set; }
        public bool TitleVisible { get; set; }
        public bool AutoScroll { get; set; }
        public string HeaderStyle { get; set; }
        public string StripeColor { get; set; }
        public bool Border { get; set; }
        public string Display { get; set; }
        public int Speed { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// These lists and Action are [NotMapped], so they are not stored with the source's row.
        /// </summary>
        [NotMapped]
        public IList<StrategyChartSourceTableEntity> Sources { get; set; }
        [NotMapped]
        public IList<StrategyChartSourceRelationEntity> Relations { get; set; }
        [NotMapped]
        public IList<StrategyChartSourceFieldEntity> Columns { get; set; }
        [NotMapped]
        public IList<StrategyChartSourceSortOrderEntity> SortOrders { get; set; }
        [NotMapped]
        public TemplateHyperLinkEntity Action { get; set; }

        private class StrategyChartSourceEntityExpressionInfo : ExpressionInfoBase<StrategyChartSourceEntity>
        {
            public StrategyChartSourceEntityExpressionInfo(StrategyChartSourceEntity entity) : base(entity)
            {
            }
            public override IReadOnlyList<IExpressionInfo> Columns()
            {
                // When Columns is null the base result is returned. Otherwise a new list of each
                // column's wrapper is built on every call, in the same order as Columns.
                if (Entity.Columns == null)
                    return base.Columns();
                return Entity.Columns.Select(e => e.ExpressionInfo()).ToList();
            }
            public override IReadOnlyList<IExpressionInfo> Relations()
            {
                if (Entity.Relations == null)
                    return base.Relations();
                return Entity.Relations.Select(e => e.ExpressionInfo()).ToList();
            }
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                // Master is stored in AstQuery and Filter in AstFilter; any other part falls
                // through and changes nothing.
                switch (part)
                {
                    case ExpressionPart.Master:
                        Entity.AstQuery = value;
                        break;
                    case ExpressionPart.Filter:
                        Entity.AstFilter = value;
                        break;
                }
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part switch
                {
                    ExpressionPart.Master => Entity.AstQuery,
                    ExpressionPart.Filter => Entity.AstFilter,
                    _ => null,
                };
                // Returns true only for a non-empty array: under Master, AstQuery = null or new
                // byte[0] gives false, while a one-byte array gives true.
                return value != null && value.Length != 0;
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                // Master has no string form here, so asking for it sets s to null and returns
                // false. Filter returns Filter, not RawFilter.
                s = part == ExpressionPart.Filter ? Entity.Filter : null;
                return !string.IsNullOrEmpty(s);
            }
        }

        private IExpressionInfo _expressionInfo;
        public override IExpressionInfo ExpressionInfo()
        {
            // The null-coalescing assignment builds the wrapper only on first use, so repeated
            // calls return the same object.
            return _expressionInfo ?? (_expressionInfo = new StrategyChartSourceEntityExpressionInfo(this));
        }
    }
}
