/*
 * Holds one check-box specification: where its items come from (a fixed CheckNode list or a table
 * field with sort settings), its filter as text and as compiled bytes, and not-stored companions
 * such as the creator name. The private nested adapter, reached through ExpressionInfo, is the
 * path by which expression code reads the filter and compiled query and writes new compiled bytes
 * back; it is created on first use and then reused.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Check-box data specification: a fixed item list or the values of a table field.
    /// </summary>
    public class DataSpecCheckEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 0: items from a table, 1: the fixed item list.
        /// </summary>
        public int SourceType { get; set; }

        /// <summary>
        /// Table, value field and sort field come as id and name pairs; the ids are nullable, so a
        /// specification with no source table can leave them empty.
        /// </summary>
        public int? TableId { get; set; }
        public string TableName { get; set; }
        public int? ValueFieldId { get; set; }
        public string ValueFieldName { get; set; }
        public int? SortFieldId { get; set; }
        public string SortFieldName { get; set; }
        public int SortOrder { get; set; }
        public bool State { get; set; }
        public int Theme { get; set; }
        public int CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        /// <summary>
        /// Compiled forms that the nested adapter reads and writes: AstQuery answers the Master
        /// part, AstFilter the Filter part.
        /// </summary>
        public byte[] AstFilter { get; set; }
        public byte[] AstQuery { get; set; }
        public string ReferenceFields { get; set; }

        [NotMapped]
        public int Owner { get; set; }
        [NotMapped]
        public string Creator { get; set; }
        [NotMapped]
        public IList<DataSpecCheckNodeEntity> CheckNode { get; set; }
        [NotMapped]
        public string NativeTable { get; set; }
        [NotMapped]
        public string NativeValueField { get; set; }
        [NotMapped]
        public string NativeSortField { get; set; }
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

        /// <summary>
        /// Master is the compiled query, Filter the filter; other parts are ignored.
        /// </summary>
        private class DataSpecCheckEntityExpressionInfo : ExpressionInfoBase<DataSpecCheckEntity>
        {
            public DataSpecCheckEntityExpressionInfo(DataSpecCheckEntity entity) : base(entity)
            {
            }

            /// <summary>
            /// Any part other than Master or Filter is ignored, so writing it stores nothing and a
            /// later read of it returns false.
            /// </summary>
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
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
                // An empty array counts as missing, just like null: the out value still holds the
                // empty array, but the method returns false.
                return value != null && value.Length != 0;
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                // Only Filter has a text form; RawFilter is never returned, and asking for Master
                // gives null and false.
                s = part == ExpressionPart.Filter ? Entity.Filter : null;
                return !string.IsNullOrEmpty(s);
            }
        }

        private IExpressionInfo _expressionInfo;
        public override IExpressionInfo ExpressionInfo()
        {
            // Built once and cached; the adapter reads the entity's properties at each call, so
            // later changes to them are seen without rebuilding it.
            return _expressionInfo ?? (_expressionInfo = new DataSpecCheckEntityExpressionInfo(this));
        }
    }
}
