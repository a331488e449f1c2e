namespace Renvevio.DomainModels
{
    /// <summary>
    /// One row of sys.sysobjects: type P is a stored procedure, category 0 a user object.
    /// </summary>
    internal class SysObjectEntity
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public int Category { get; set; }
    }
}
