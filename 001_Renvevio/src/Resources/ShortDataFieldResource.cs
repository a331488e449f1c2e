/*
 * Lists a data field in brief: column, name, data, base and db types, display scale, normalized
 * id, and its visibility, order, query, date-time, mobile and link settings.
 */
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class ShortDataFieldResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Column { get; set; }
        public string Name { get; set; }
        public int DataType { get; set; }
        public int? DispScale { get; set; }
        public int BaseType { get; set; }
        public int DbType { get; set; }

        public int NormalizedId { get; set; }

        public bool Hide { get; set; }
        /// <summary>
        /// OrderBy is a string here, while DataFieldResource holds it as an int.
        /// </summary>
        public string OrderBy { get; set; }
        public bool Query { get; set; }

        public bool ShowDateTime { get; set; }

        public bool PhonePageHide { get; set; }
        public bool PhonePreviewHide { get; set; }

        public bool Link { get; set; }
    }
}
