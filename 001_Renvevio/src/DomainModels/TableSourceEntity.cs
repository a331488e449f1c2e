/*
 * Names one table used as a source by its owner, keeping both its table name and its native name.
 */
namespace Renvevio.DomainModels
{
    public class TableSourceEntity : NotificationEntityBase
    {
        public virtual int Id { get; set; }

        public virtual int Owner { get; set; }

        public virtual int TableId { get; set; }

        public virtual string TableName { get; set; }

        public virtual string NativeName { get; set; }
    }
}
