using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A data sheet a combined view reads directly, with its own filter.
    /// </summary>
    public class ViewCombineSourceEntity : TableSourceEntity
    {
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        public byte[] AstFilter { get; set; }

        /// <summary>
        /// The data sheet read, stored as TableId.
        /// </summary>
        [NotMapped]
        public int DataSheetId
        {
            get => TableId;
            set => TableId = value;
        }
    }
}
