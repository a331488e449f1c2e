/*
 * Holds the settings of one field shown in a mobile layout. Its stored columns cover the owner,
 * field id and name, content, title and icon placement, alignment, style, tip, order and display
 * width. Many NotMapped values also describe the field's data type, spec, sheet area, formula and
 * visibility. TemplateMobileLayoutEntity gathers these objects into its Fields list. The class
 * derives from NotificationEntityBase but uses plain auto-properties, not the SetWithNotify
 * setters that other entities here use.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class TemplateMobileFieldEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public int FieldId { get; set; }

        public string FieldName { get; set; }

        public string Content { get; set; }

        public bool TitleHide { get; set; }

        public int TitlePosition { get; set; }

        public int TitleIcon { get; set; }

        public int ContentIcon { get; set; }

        public int Align { get; set; }

        public string Style { get; set; }

        public string Tip { get; set; }

        public int Seq { get; set; }

        public int DisplayWidth { get; set; }

        /// <summary>
        /// Everything from here down carries NotMapped, so Entity Framework neither reads nor
        /// writes these as columns. Other code must fill them before use, and a plain query leaves
        /// them null or at their initializers.
        /// </summary>
        [NotMapped]
        public string Column { get; set; }

        [NotMapped]
        public int? BaseType { get; set; }

        [NotMapped]
        public int? DataType { get; set; }

        [NotMapped]
        public int? DataOption { get; set; }

        [NotMapped]
        public int? FieldLength { get; set; }

        [NotMapped]
        public int? Scale { get; set; }

        [NotMapped]
        public int? DispScale { get; set; }

        [NotMapped]
        public int? Precision { get; set; }

        [NotMapped]
        public int? OrderBy { get; set; }

        [NotMapped]
        public bool? PrimaryKey { get; set; }

        [NotMapped]
        public string SpecId { get; set; }

        [NotMapped]
        public int? SpecType { get; set; }

        [NotMapped]
        public ICollection<IdNameUnitEntity> SpecItems { get; set; }

        [NotMapped]
        public int? CondId { get; set; }

        [NotMapped]
        public string SpecName { get; set; }

        [NotMapped]
        public string SheetName { get; set; }

        [NotMapped]
        public string AreaAlias { get; set; }

        [NotMapped]
        public string FieldRange { get; set; }

        [NotMapped]
        public int? ExtType { get; set; }

        [NotMapped]
        public int? AutoMerge { get; set; }

        [NotMapped]
        public bool? Editable { get; set; }

        [NotMapped]
        public bool? Required { get; set; }

        [NotMapped]
        public string ValidateInfo { get; set; }

        [NotMapped]
        public bool? Hide { get; set; }

        [NotMapped]
        public bool? Visible { get; set; }

        [NotMapped]
        public bool? PhonePageHide { get; set; }

        [NotMapped]
        public bool? PhonePreviewHide { get; set; }

        [NotMapped]
        public bool? Link { get; set; }

        [NotMapped]
        public bool? ShowDateTime { get; set; }

        [NotMapped]
        public string ExcelFormula { get; set; }

        [NotMapped]
        public string RawExcelFormula { get; set; }

        /// <summary>
        /// RowState starts at 2 on every new instance, the same initial value used by the other
        /// template entities in this namespace.
        /// </summary>
        [NotMapped]
        public int RowState { get; set; } = 2;

        /// <summary>
        /// LocalUnique is nullable but starts as false, so it stays null only if something assigns
        /// null.
        /// </summary>
        [NotMapped]
        public bool? LocalUnique { get; set; } = false;
    }
}
