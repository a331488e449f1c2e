namespace Renvevio.DomainModels
{
    /// <summary>
    /// A named extra value of a user (tb_sys_user_property).
    /// </summary>
    public class UserAttributeEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
