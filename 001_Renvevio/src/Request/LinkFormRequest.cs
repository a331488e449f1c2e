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

    }
}
