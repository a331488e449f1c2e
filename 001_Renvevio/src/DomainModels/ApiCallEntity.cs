/*
 * Holds one API call definition as a mutable entity: request settings (method, URI, token path,
 * expiry), the target template and sheet, and collection scheduling (auto-collection flag, cron
 * expression, frequency, repeat type, start time). Every scalar property writes through
 * SetWithNotify on the base class. The two child collections are plain auto-properties that are
 * kept out of database mapping.
 */
namespace Renvevio.DomainModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel.DataAnnotations.Schema;

    public class ApiCallEntity : NotificationEntityBase
    {
        /// <summary>
        /// Backing fields for the properties below; assign through the properties so that each
        /// change goes through SetWithNotify rather than writing these fields directly.
        /// </summary>
        private long _id;
        private long _owner;
        private string _name;
        private bool _state;
        private int _type;
        private string _method;
        private string _requestUri;
        private int _expiresIn;
        private string _tokenPath;
        private int _templateId;
        private int _sheetId;
        private bool _autoCollection;
        private int _collectionType;
        private string _cronExpression;
        private int _collectionFrequencyType;
        private int _repeatType;
        /// <summary>
        /// DateTime is a value type, so an entity that has not been given a start time holds
        /// DateTime.MinValue rather than null.
        /// </summary>
        private DateTime _startTime;

        public long Id
        {
            get => _id;
            // Each setter hands SetWithNotify the new value, its backing field by reference and
            // the property name as a string literal. The compiler does not tie that literal to the
            // property, so renaming a property means updating its string too.
            set => SetWithNotify(value, ref _id, "Id");
        }

        public long Owner
        {
            get => _owner;
            set => SetWithNotify(value, ref _owner, "Owner");
        }

        public string Name
        {
            get => _name;
            set => SetWithNotify(value, ref _name, "Name");
        }

        public bool State
        {
            get => _state;
            set => SetWithNotify(value, ref _state, "State");
        }

        public int Type
        {
            get => _type;
            set => SetWithNotify(value, ref _type, "Type");
        }

        public string Method
        {
            get => _method;
            set => SetWithNotify(value, ref _method, "Method");
        }

        public string RequestUri
        {
            get => _requestUri;
            set => SetWithNotify(value, ref _requestUri, "RequestUri");
        }

        public int ExpiresIn
        {
            get => _expiresIn;
            set => SetWithNotify(value, ref _expiresIn, "ExpiresIn");
        }

        public string TokenPath
        {
            get => _tokenPath;
            set => SetWithNotify(value, ref _tokenPath, "TokenPath");
        }

        public int TemplateId
        {
            get => _templateId;
            set => SetWithNotify(value, ref _templateId, "TemplateId");
        }

        public int SheetId
        {
            get => _sheetId;
            set => SetWithNotify(value, ref _sheetId, "SheetId");
        }

        public bool AutoCollection
        {
            get => _autoCollection;
            set => SetWithNotify(value, ref _autoCollection, "AutoCollection");
        }

        public int CollectionType
        {
            get => _collectionType;
            set => SetWithNotify(value, ref _collectionType, "CollectionType");
        }

        public string CronExpression
        {
            get => _cronExpression;
            set => SetWithNotify(value, ref _cronExpression, "CronExpression");
        }

        public int CollectionFrequencyType
        {
            get => _collectionFrequencyType;
            set => SetWithNotify(value, ref _collectionFrequencyType, "CollectionFrequencyType");
        }

        public int RepeatType
        {
            get => _repeatType;
            set => SetWithNotify(value, ref _repeatType, "RepeatType");
        }

        public DateTime StartTime
        {
            get => _startTime;
            set => SetWithNotify(value, ref _startTime, "StartTime");
        }

        /// <summary>
        /// NotMapped excludes these collections from database mapping, so they are not loaded or
        /// saved with the entity. They stay null until assigned, and assigning them does not go
        /// through SetWithNotify.
        /// </summary>
        [NotMapped]
        public ObservableCollection<ApiCallParameterEntity> Parameters { get; set; }

        [NotMapped]
        public ObservableCollection<ApiCallMappingEntity> Mappings { get; set; }
    }
}
