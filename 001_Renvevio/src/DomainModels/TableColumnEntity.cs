/*
 * Describes a column entry with its expression, name, position (Seq) and sort order. Only Id
 * writes through SetWithNotify; the other virtual properties are plain auto-properties.
 */
namespace Renvevio.DomainModels
{
    using System.ComponentModel.DataAnnotations.Schema;

    public class TableColumnEntity : NotificationEntityBase
    {
        private int _id;

        public virtual int Id
        {
            get => _id;
            set => SetWithNotify(value, ref _id, "Id");
        }

        public virtual int Owner { get; set; }

        public virtual string Expression { get; set; }

        public virtual string Name { get; set; }

        public virtual int Seq { get; set; }

        public virtual int SortOrder { get; set; }
    }
}
