namespace Renvevio.DomainModels
{
    /// <summary>
    /// An immutable record of one rename, holding the old and new name of a field, sheet or
    /// classification tree.
    /// </summary>
    public class NameChangeInfo
    {
        /// <summary>
        /// sheetName defaults to null and sheetType defaults to -1, which lies outside the
        /// documented 0 to 2 range and so marks that no sheet type was given.
        /// </summary>
        public NameChangeInfo(int templateId, int sheetId, int fieldId, string newName, string oldName, string sheetName = null, int sheetType = -1)
        {
            TemplateId = templateId;
            SheetId = sheetId;
            FieldId = fieldId;
            NewName = newName;
            OldName = oldName;
            SheetName = sheetName;
            SheetType = sheetType;
        }

        /// <summary>
        /// 模板编号
        /// </summary>
        public int TemplateId { get; }

        /// <summary>
        /// 数据表编号
        /// </summary>
        public int SheetId { get; }

        /// <summary>
        /// 字段编号
        /// </summary>
        public int FieldId { get; }

        /// <summary>
        /// 子表类型
        /// 主表=0, 子表单=1, 子表格=2
        /// </summary>
        public int SheetType { get; }

        /// <summary>
        /// 新名称
        /// </summary>
        public string NewName { get; }

        /// <summary>
        /// 原名称
        /// </summary>
        public string OldName { get; }

        /// <summary>
        /// 数据表或分类树的名称
        /// </summary>
        public string SheetName { get; }
    }
}
