/*
 * Describes one outside login provider: its kind, whether it is enabled, which entries it
 * supports, and whether users it meets are registered into the department and role given by DeptId
 * and RoleId. Every stored property writes through the base's SetWithNotify, while the not-stored
 * DeptName, RoleName and Option are plain auto-properties filled apart from the stored ids and
 * bytes.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json.Linq;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// An outside login provider (LoginProviderType). Its settings are kept as BSON in
    /// OptionValue; users it registers go to DeptId with RoleId.
    /// </summary>
    public class LoginProviderEntity : NotificationEntityBase
    {
        private int _id;
        private string _identityName;
        private string _name;
        private LoginProviderType _type;
        private bool _state;
        private int _supportedEntry;
        private bool _registration;
        private int _deptId;
        private int _roleId;
        private byte[] _optionValue;

        public int Id
        {
            get => _id;
            set => SetWithNotify(value, ref _id);
        }

        public string IdentityName
        {
            get => _identityName;
            set => SetWithNotify(value, ref _identityName);
        }

        public string Name
        {
            get => _name;
            set => SetWithNotify(value, ref _name);
        }

        public LoginProviderType Type
        {
            get => _type;
            set => SetWithNotify(value, ref _type);
        }

        public bool State
        {
            get => _state;
            set => SetWithNotify(value, ref _state);
        }

        public int SupportedEntry
        {
            get => _supportedEntry;
            set => SetWithNotify(value, ref _supportedEntry);
        }

        public bool Registration
        {
            get => _registration;
            set => SetWithNotify(value, ref _registration);
        }

        public int DeptId
        {
            get => _deptId;
            set => SetWithNotify(value, ref _deptId);
        }

        public int RoleId
        {
            get => _roleId;
            set => SetWithNotify(value, ref _roleId);
        }

        /// <summary>
        /// Raw stored settings bytes; Option is a separate property, and nothing in this class
        /// keeps the two in step, so changing Option leaves these bytes as they were.
        /// </summary>
        public byte[] OptionValue
        {
            get => _optionValue;
            set => SetWithNotify(value, ref _optionValue);
        }

        /// <summary>
        /// Unlike the stored properties, these setters do not go through SetWithNotify.
        /// </summary>
        [NotMapped]
        public string DeptName { get; set; }

        [NotMapped]
        public string RoleName { get; set; }

        /// <summary>
        /// OptionValue read as JSON; not stored.
        /// </summary>
        [NotMapped]
        public JObject Option { get; set; }
    }
}
