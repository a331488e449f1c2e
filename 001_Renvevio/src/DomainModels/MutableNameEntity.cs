/*
 * Stores one named value row with id, owner, state, integer type, a string SubId and the value
 * text, as auto-properties without notification.
 */
namespace Renvevio.DomainModels
{
    public class MutableNameEntity : NotificationEntityBase
    {
        #region 数据库字段

        public int Id { get; set; }

        public int Owner { get; set; }

        public bool State { get; set; }

        public int Type { get; set; }

        public string SubId { get; set; }

        public string Value { get; set; }
        #endregion
    }
}
