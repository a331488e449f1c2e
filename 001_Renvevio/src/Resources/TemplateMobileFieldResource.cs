/*
 * Full form of a field shown in a mobile layout: the display settings of the short form plus the
 * field's column, type, length, scale and precision, spec lookup data, sheet and area names, edit,
 * required, unique and visibility switches, and its Excel formula. TemplateMobileLayoutResource
 * holds these in Fields.
 */
using Renvevio.DomainModels;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateMobileFieldResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int FieldId { get; set; }
        public string FieldName { get; set; }
        public string Content { get; set; }
        public bool TitleHide { get; set; }
        public string TitlePosition { get; set; }
        public int TitleIcon { get; set; }
        public int ContentIcon { get; set; }
        public string Align { get; set; }
        public string Style { get; set; }
        public string Tip { get; set; }
        public int Seq { get; set; }
        public int DisplayWidth { get; set; }
        public string Column { get; set; }
        /// <summary>
        /// Unlike ShortTemplateMobileFieldResource, BaseType and the schema properties here are
        /// nullable, so a field lacking that data carries null rather than 0.
        /// </summary>
        public int? BaseType { get; set; }
        public int? DataType { get; set; }
        public int? DataOption { get; set; }
        public int? FieldLength { get; set; }
        public int? Scale { get; set; }
        public int? DispScale { get; set; }
        public int? Precision { get; set; }
        public int? OrderBy { get; set; }
        public bool? PrimaryKey { get; set; }
        public string SpecId { get; set; }
        public int? SpecType { get; set; }
        public ICollection<IdNameUnitResource> SpecItems { get; set; }
        public int? CondId { get; set; }
        public string SpecName { get; set; }
        public string SheetName { get; set; }
        public string AreaAlias { get; set; }
        public string FieldRange { get; set; }
        public int? ExtType { get; set; }
        public int? AutoMerge { get; set; }
        public bool? Editable { get; set; }
        /// <summary>
        /// LocalUnique alone starts as false; the other bool? switches stay null when a body omits
        /// them.
        /// </summary>
        public bool? LocalUnique { get; set; } = false;
        public bool? Required { get; set; }
        public string ValidateInfo { get; set; }
        public bool? Hide { get; set; }
        public bool? Visible { get; set; }
        public bool? PhonePageHide { get; set; }
        public bool? PhonePreviewHide { get; set; }
        public bool? Link { get; set; }
        public bool? ShowDateTime { get; set; }
        /// <summary>
        /// Neither formula property is marked JsonIgnore here, so both ExcelFormula and
        /// RawExcelFormula are serialized.
        /// </summary>
        public string ExcelFormula { get; set; }
        public string RawExcelFormula { get; set; }
    }
}
