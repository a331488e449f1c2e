/*
 * Carries a field's Excel formula; ExcelFormula is ignored by Json.NET, so only RawExcelFormula is
 * exchanged.
 */
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class TemplateFieldExcelFormulaResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        [JsonIgnore]
        public string ExcelFormula { get; set; }
        public string RawExcelFormula { get; set; }
    }
}
