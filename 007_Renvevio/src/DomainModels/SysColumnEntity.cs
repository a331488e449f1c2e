namespace Renvevio.DomainModels
{
    /// <summary>
    /// One row of sys.syscolumns: a column (or parameter) of the object Id.
    /// </summary>
    internal class SysColumnEntity
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public short ColumnId { get; set; }
        public byte TypeId { get; set; }
        public short Length { get; set; }
    }
}
