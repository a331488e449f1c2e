/*
 * Despite its name it has no Name property: it pairs an integer Id with a string Value, both
 * assigned through SetWithNotify.
 */
namespace Renvevio.DomainModels
{
    public class NameValuePair : NotificationEntityBase
    {
        private int _id;
        private string _value;

        public int Id
        {
            get => _id;
            set => SetWithNotify(value, ref _id);
        }


        public string Value
        {
            get => _value;
            set => SetWithNotify(value, ref _value);
        }
    }
}
