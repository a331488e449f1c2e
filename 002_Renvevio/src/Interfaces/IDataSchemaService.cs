/*
 * Checks a JObject against DataSheetEntity definitions under a ValidateMode, returning an integer,
 * and adjusts float zeros in the first table row.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{

    public interface IDataSchemaService
    {
        int ValidateJson(IList<DataSheetEntity> sheets, JObject jObject, ValidateMode mode);

        void FixFloatZeroInFirstTableRow(IList<DataSheetEntity> sheets, JObject jObject);
    }
}
