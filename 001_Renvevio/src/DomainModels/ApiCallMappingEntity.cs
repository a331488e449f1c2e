using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Maps one value of an API response, found by its JSON path in Location, to a field of the collecting sheet.
    /// </summary>
    public class ApiCallMappingEntity : NotificationEntityBase
    {
        private long _id;
        private long _owner;
        private string _name;
        private string _location;
        private int _type;
        private int _fieldId;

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

        public string Name
        {
            get => _name;
            set => SetWithNotify(value, ref _name);
        }

        public string Location
        {
            get => _location;
            set => SetWithNotify(value, ref _location);
        }

        public int Type
        {
            get => _type;
            set => SetWithNotify(value, ref _type);
        }

        public int FieldId
        {
            get => _fieldId;
            set => SetWithNotify(value, ref _fieldId);
        }
        /// <summary>
        /// Location cut after each array marker "[]": "data.items[].name" gives "data.items[]"
        /// and "name". One segment means a value outside any array.
        /// </summary>
        [NotMapped]
        public List<string> LocationList
        {
            get
            {
                var list = new List<string>();
                if (string.IsNullOrEmpty(Location))
                {
                    return list;
                }

                int start = 0;
                int index;
                while ((index = Location.IndexOf("[]", start, StringComparison.Ordinal)) >= 0)
                {
                    list.Add(Location.Substring(start, index + 2 - start));
                    start = index + 2;
                    if (start < Location.Length && Location[start] == '.')
                    {
                        start++;
                    }
                }

                if (start < Location.Length)
                {
                    list.Add(Location.Substring(start));
                }
                return list;
            }
        }
    }
}
