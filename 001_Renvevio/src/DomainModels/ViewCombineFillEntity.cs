using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// How one source of a combined view fills one of its columns: TableId names the source and
    /// FieldId the column filled.
    /// </summary>
    public class ViewCombineFillEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int TableId { get; set; }
        public int FieldId { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int Seq { get; set; }
        public string Expression { get; set; }
        public string RawExpression { get; set; }
        public byte[] AstExpression { get; set; }

        [NotMapped]
        public int RowState { get; set; } = 2;

        /// <summary>
        /// The source filled from, stored as TableId.
        /// </summary>
        [NotMapped]
        public int SourceId
        {
            get => TableId;
            set => TableId = value;
        }

        /// <summary>
        /// The column filled, stored as FieldId.
        /// </summary>
        [NotMapped]
        public int TargetFieldId
        {
            get => FieldId;
            set => FieldId = value;
        }
    }
}
