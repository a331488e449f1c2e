namespace Renvevio.DomainModels
{
    /// <summary>
    /// The mail account a user (Owner) sends from; Owner 0 is the system account.
    /// </summary>
    public class EmailEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Credential { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
    }
}
