namespace Renvevio.DomainModels
{
    /// <summary>
    /// One fixed item of a drop-down specification, ordered by Seq.
    /// </summary>
    public class DataSpecComboNodeEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public string Item { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
    }
}
