/*
 * Holds a list specification's stored settings, its filter and query syntax trees, and columns,
 * sources and relations that are not stored with it. ExpressionInfo builds one adapter per entity
 * on first use and returns that same adapter afterwards, so shared expression code can read and
 * write the trees through a single interface. The adapter looks up Columns and Relations each time
 * it is asked. When either list is null it returns the base result; otherwise it returns each
 * child's own adapter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Renvevio.DomainModels
{
    public class DataSpecListEntity : NotificationEntityBase
    {
        /// <summary>
        /// Each specification entity here starts with its own Type: 3 for lists, 4 for serials, 8
        /// for progress and 9 for score.
        /// </summary>
        public int Type { get; set; } = 3;

        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public bool Distinct { get; set; }
        public bool ResultEdit { get; set; }
        public string? Filter { get; set; }
        public string? RawFilter { get; set; }
        public byte[]? AstFilter { get; set; }
        public byte[]? AstQuery { get; set; }
        public bool State { get; set; }
        public bool Single { get; set; }
        public bool ShowAll { get; set; }
        public int TopValue { get; set; }
        public bool ResultOneRow { get; set; }
        public string? Expression { get; set; }
        public bool AutoQuery { get; set; }
        public string? ReferenceFields { get; set; }
        public int CreateUser { get; set; }
        /// <summary>
        /// Creator is not stored; it is filled in from CreateUser elsewhere.
        /// </summary>
        [NotMapped]
        public string? Creator { get; set; }
        public DateTime? CreateDate { get; set; }

        /// <summary>
        /// These lists are not stored with this row and are null until filled; the adapter treats
        /// null as "use the base result".
        /// </summary>
        [NotMapped]
        public IList<DataSpecListFieldEntity>? Columns { get; set; }
        [NotMapped]
        public IList<DataSpecListSourceEntity>? Sources { get; set; }
        [NotMapped]
        public IList<DataSpecListRelationEntity>? Relations { get; set; }

        [NotMapped]
        public int SpecId { get; set; }

        /// <summary>
        /// Filled only in the list of template fields that use the specification: the
        /// specification id, the field's rule id and (TableName) the sheet name. Not stored.
        /// </summary>
        [NotMapped]
        public int LogId { get; set; }
        [NotMapped]
        public int FieldId { get; set; }
        [NotMapped]
        public string TableName { get; set; }

        /// <summary>
        /// Created on the first ExpressionInfo call and reused, so every caller works through the
        /// same adapter.
        /// </summary>
        private IExpressionInfo? _expressionInfo;

        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new DataSpecListEntityExpressionInfo(this);
        }

        private class DataSpecListEntityExpressionInfo : ExpressionInfoBase<DataSpecListEntity>
        {
            public DataSpecListEntityExpressionInfo(DataSpecListEntity entity) : base(entity)
            {
            }

            public override IReadOnlyList<IExpressionInfo> Columns()
            {
                if (Entity.Columns == null)
                {
                    return base.Columns();
                }

                // The result keeps the same order as Columns, with one adapter per column.
                var columns = Entity.Columns.Select(e => e.ExpressionInfo()).ToList();
                return columns!;
            }

            public override IReadOnlyList<IExpressionInfo> Relations()
            {
                if (Entity.Relations == null)
                {
                    return base.Relations();
                }

                var relations = Entity.Relations.Select(e => e.ExpressionInfo()).ToList();
                return relations!;
            }

            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                // Master writes the query tree and Filter writes the filter tree; any other part
                // is ignored without error.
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

            public override bool TryGetAstExpression(ExpressionPart part, out byte[]? value)
            {
                value = part switch
                {
                    ExpressionPart.Master => Entity.AstQuery,
                    ExpressionPart.Filter => Entity.AstFilter,
                    _ => null,
                };

                // An empty array counts as missing, the same as null, so a zero-length tree
                // returns false.
                return value != null && value.Length > 0;
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string? s)
            {
                // Only Filter has a text form; asking for Master returns false, and RawFilter is
                // never returned here.
                s = part switch
                {
                    ExpressionPart.Filter => Entity.Filter,
                    _ => null,
                };

                return !string.IsNullOrEmpty(s);
            }
        }
    }
}
