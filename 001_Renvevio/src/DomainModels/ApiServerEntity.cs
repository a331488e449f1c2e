using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// An API server: its name, whether calls first fetch a token, and the environment whose variables the calls read.
    /// </summary>
    public class ApiServerEntity : NotificationEntityBase
    {
        private long _id;
        private string _name;
        private bool _state;
        private long _bindingEnvId;
        private bool _useToken;

        public long Id
        {
            get => _id;
            set => SetWithNotify(value, ref _id);
        }

        public string Name
        {
            get => _name;
            set => SetWithNotify(value, ref _name);
        }

        public bool State
        {
            get => _state;
            set => SetWithNotify(value, ref _state);
        }

        public long BindingEnvId
        {
            get => _bindingEnvId;
            set => SetWithNotify(value, ref _bindingEnvId);
        }

        public bool UseToken
        {
            get => _useToken;
            set => SetWithNotify(value, ref _useToken);
        }

        /// <summary>
        /// Loaded separately from BindingEnvId; not stored with this row.
        /// </summary>
        [NotMapped]
        public BindingEnvironmentEntity BindingEnv { get; set; }

        /// <summary>
        /// The call that fetches the server's token (an ApiCallEntity of Type 1 owned by the
        /// server); loaded and saved with the server, not stored in this row.
        /// </summary>
        [NotMapped]
        public ApiCallEntity ApiToken { get; set; }
    }
}
