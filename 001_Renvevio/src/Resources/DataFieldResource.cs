/*
 * Describes one field (column) of a data sheet with its full configuration: its place in the
 * sheet, its base and data types with length, scale and precision, an optional spec with its
 * items, key, required and visibility flags, editing and validation info, display and mobile
 * options, and a formula kept in two forms. DataSheetResource and DataSheetUpdateResource carry
 * lists of it as Children.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class DataFieldResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Column { get; set; }
        public string Name { get; set; }
        public string SheetName { get; set; }
        public string AreaAlias { get; set; }

        public string FieldRange { get; set; }
        public int BaseType { get; set; }
        public int DataType { get; set; }
        public int? DataOption { get; set; }
        public int FieldLength { get; set; }
        public int? Scale { get; set; }
        public int? DispScale { get; set; }
        public int Precision { get; set; }
        /// <summary>
        /// Width is nullable yet starts at 1, so an omitted JSON value yields 1 while an explicit
        /// null yields null.
        /// </summary>
        public int? Width { get; set; } = 1;

        public string SpecId { get; set; }

        public int? SpecType { get; set; }

        public ICollection<IdNameUnitResource> SpecItems { get; set; }
        public string SpecName { get; set; }
        public bool CondId { get; set; }

        public bool PrimaryKey { get; set; }
        public bool Required { get; set; }

        public bool Hide { get; set; }
        public bool Invisible { get; set; }
        public bool Link { get; set; }

        public bool Clean { get; set; }
        /// <summary>
        /// Copyable is nullable and pinned to the JSON key copyable, so null stays distinct from
        /// false.
        /// </summary>
        [JsonProperty("copyable")]
        public bool? Copyable { get; set; }

        /// <summary>
        /// Editable starts true, so a body that omits it leaves the field editable.
        /// </summary>
        public bool Editable { get; set; } = true;
        public string EditInfo { get; set; }
        public string ValidateInfo { get; set; }
        public int Seq { get; set; }
        public int OrderBy { get; set; }
        public bool Query { get; set; }
        public int? ExtType { get; set; }
        public bool ShowNormalFormat { get; set; }
        public bool ShowDateTime { get; set; }
        public bool Rounding { get; set; }
        public int AutoMerge { get; set; }
        public bool SaveDateTime { get; set; }
        public bool HideDateTimeSelector { get; set; }
        public bool RichText { get; set; }
        public bool PhonePageHide { get; set; }
        public bool PhonePreviewHide { get; set; }

        /// <summary>
        /// These three flags carry explicit JSON names, so their keys do not depend on the
        /// serializer's naming settings.
        /// </summary>
        [JsonProperty("localPrimary")]
        public bool LocalPrimary { get; set; }
        [JsonProperty("localUnique")]
        public bool LocalUnique { get; set; }

        [JsonProperty("unique")]
        public bool Unique { get; set; }

        /// <summary>
        /// Newtonsoft ignores ExcelFormula; only RawExcelFormula is read from or written to JSON.
        /// </summary>
        [JsonIgnore]
        public string ExcelFormula { get; set; }
        public string RawExcelFormula { get; set; }
        /// <summary>
        /// RowState starts at 2 when it is not supplied.
        /// </summary>
        public int RowState { get; set; } = 2;
    }
}
