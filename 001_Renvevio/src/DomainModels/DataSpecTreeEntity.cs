/*
 * Describes a tree-style data specification and connects it to the expression code through a
 * private IExpressionInfo wrapper. ExpressionInfo() builds the wrapper once and caches it. The
 * wrapper reads and writes the owning entity's properties directly, so later changes to Filter,
 * AstQuery, AstFilter, Columns or Relations show through it. Columns and Relations come back as
 * lists of each item's own ExpressionInfo, while Sources is not exposed by the wrapper.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Renvevio.DomainModels
{
    public class DataSpecTreeEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Type { get; set; } = 2;
        public int SubType { get; set; }
        public bool MidEnable { get; set; }
        public bool Distinct { get; set; }
        public bool State { get; set; }
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        /// <summary>
        /// AstFilter and AstQuery hold byte arrays that SetAstExpression writes for the Filter and
        /// Master parts, and a null or zero-length array counts as absent.
        /// </summary>
        public byte[] AstFilter { get; set; }
        public byte[] AstQuery { get; set; }
        public string ReferenceFields { get; set; }
        public int CreateUser { get; set; }
        [NotMapped]
        public string Creator { get; set; }
        public DateTime? CreateDate { get; set; }


        /// <summary>
        /// Like Creator above, these [NotMapped] members are left out of the table mapping, so they
        /// are not stored with the entity's row.
        /// </summary>
        [NotMapped]
        public IList<DataSpecTreeFieldEntity> Columns { get; set; }

        [NotMapped]
        public IList<DataSpecTreeSourceEntity> Sources { get; set; }

        [NotMapped]
        public IList<DataSpecTreeRelationEntity> Relations { get; set; }

        [NotMapped]
        public int SpecId { get; set; }

        private class DataSpecTreeEntityExpressionInfo: ExpressionInfoBase<DataSpecTreeEntity>
        {
            public DataSpecTreeEntityExpressionInfo(DataSpecTreeEntity entity): base(entity)
            {
            }
            public override IReadOnlyList<IExpressionInfo> Columns()
            {
                // A null Columns list falls back to the base result. Otherwise a new list is built
                // on every call, so items added to Columns appear on the next call.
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
                // Parts other than Master and Filter are ignored without error.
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
                // An empty array counts as absent: with AstFilter = new byte[0], asking for Filter
                // sets value to that zero-length array and returns false.
                return value != null && value.Length != 0;
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                // Only the Filter part has a string form, and it comes from Filter, not RawFilter.
                s = part == ExpressionPart.Filter ? Entity.Filter : null;
                return !string.IsNullOrEmpty(s);
            }
        }

        private IExpressionInfo _expressionInfo;
        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ?? (_expressionInfo = new DataSpecTreeEntityExpressionInfo(this));
        }
    }
}
