using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Renvevio.DomainModels;

namespace Renvevio.Request
{
    /// <summary>
    /// Linked form request; Param is raw JSON passed through.
    /// </summary>
    public class LinkFormRequest
    {
        public int RecordId { get; set; }

        public int Index { get; set; }

        public JObject Param { get; set; }

        public IList<DataSheetEntity> DataSheets { get; set; }
        /// <summary>
        /// Rows of the source form keyed by field id; the first row supplies the link values.
        /// </summary>
        public IList<JObject> RecordList { get; set; }

    }
}
