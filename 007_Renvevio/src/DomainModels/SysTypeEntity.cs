namespace Renvevio.DomainModels
{
    /// <summary>
    /// One row of sys.systypes.
    /// </summary>
    internal class SysTypeEntity
    {
        public string Name { get; set; }
        public byte TypeId { get; set; }
        public short Length { get; set; }
    }
}
