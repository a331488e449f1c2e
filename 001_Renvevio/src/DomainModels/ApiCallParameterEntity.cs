namespace Renvevio.DomainModels
{
    /// <summary>
    /// One parameter of an API call: where it goes in the request and how its value is found.
    /// </summary>
    public class ApiCallParameterEntity : NotificationEntityBase
    {
        private long _id;
        private long _owner;
        private bool _state;
        private int _seq;
        private string _name;
        private string _keyName;
        private int _type;
        private ParamLocationType _location;
        private string _description;
        private string _defaultValue;

        public long Id
        {
            get => _id;
            set => SetWithNotify(value, ref _id);
        }

        public long Owner
        {
            get => _owner;
            set => SetWithNotify(value, ref _owner);
        }

        public bool State
        {
            get => _state;
            set => SetWithNotify(value, ref _state);
        }

        public int Seq
        {
            get => _seq;
            set => SetWithNotify(value, ref _seq);
        }

        public string Name
        {
            get => _name;
            set => SetWithNotify(value, ref _name);
        }

        public string KeyName
        {
            get => _keyName;
            set => SetWithNotify(value, ref _keyName);
        }

        public int Type
        {
            get => _type;
            set => SetWithNotify(value, ref _type);
        }

        public ParamLocationType Location
        {
            get => _location;
            set => SetWithNotify(value, ref _location);
        }

        public string Description
        {
            get => _description;
            set => SetWithNotify(value, ref _description);
        }

        public string DefaultValue
        {
            get => _defaultValue;
            set => SetWithNotify(value, ref _defaultValue);
        }
        /// <summary>
        /// How the value of a parameter is found (the codes of ApiParamType).
        /// </summary>
        public enum ParamType
        {
            /// <summary>The environment value named by KeyName.</summary>
            UserInput = 1,
            /// <summary>Today's date.</summary>
            PredefinedValue = 2,
            /// <summary>DefaultValue evaluated against the environment, or the token.</summary>
            Evaluated = 3,
        }
    }
}
