using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// One column of a registered remote table. Only the id, owner, name and type are stored; the
    /// rest is read from the remote schema.
    /// </summary>
    public class LinkServerObjectColumns : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string ColumnName { get; set; }
        public string Type { get; set; }

        [NotMapped]
        public bool State { get; set; }
        [NotMapped]
        public string DataType { get; set; }
        [NotMapped]
        public string TableCatalog { get; set; }
        [NotMapped]
        public string TableSchema { get; set; }
        [NotMapped]
        public string Name { get; set; }
        [NotMapped]
        public int? DataLength { get; set; }
        [NotMapped]
        public int? Precision { get; set; }
        [NotMapped]
        public int? Scale { get; set; }
    }
}
