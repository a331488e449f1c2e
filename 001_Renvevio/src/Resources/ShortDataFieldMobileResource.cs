/*
 * Carries a field's id, owner, name, mobile hide flags and formula.
 */
using Newtonsoft.Json;
namespace Renvevio.Resources
{
    public class ShortDataFieldMobileResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public bool PhonePageHide { get; set; }
        public bool PhonePreviewHide { get; set; }
        /// <summary>
        /// Only RawExcelFormula crosses JSON; RowState starts at 2.
        /// </summary>
        [JsonIgnore]
        public string ExcelFormula { get; set; }
        public string RawExcelFormula { get; set; }
        public int RowState { get; set; } = 2;
    }
}
