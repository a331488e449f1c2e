/*
 * Stores one setting by integer id, with a text Value and a separate BinaryValue byte array.
 */
namespace Renvevio.DomainModels
{
    public class SettingEntity : NotificationEntityBase
    {
        #region 数据库字段

        public int Id { get; set; }

        public string Value { get; set; }

        public byte[] BinaryValue { get; set; }
        #endregion
    }
}
