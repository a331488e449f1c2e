/*
 * Describes one field of a data sheet: its column, display and spec settings, cell position,
 * editing and validation flags and formulas. Every property is an auto-property, so unlike the
 * backing-field entities nothing here calls SetWithNotify. The NotMapped members Precision,
 * SpecItems, SpecName, Link and RowState are kept in memory only and must be filled by code after
 * loading. Some flags are plain bool and others bool?, so null is a possible third state only for
 * the nullable ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class DataFieldEntity : NotificationEntityBase
    {
        #region 字段属性

        /// <summary>
        /// Id and Owner are non-nullable ints and start at 0 on a new instance.
        /// </summary>
        public int Id { get; set; }

        public int Owner { get; set; }

        //规格化后ID
        public int NormalizedId { get; set; }

        //规格化后名称
        public string NormalizedName { get; set; }

        //数据库字段名称
        public string Column { get; set; }

        //表格字段名称
        public string Name { get; set; }

        //数据库类型
        public int DbType { get; set; }

        //数据库访问限制RW
        public int DbAccess { get; set; }

        //数据库其他选项
        public int DbOption { get; set; }

        //基础类型(NULL|Integer|Numeric|Boolean|FilePath|IdNameUnit)
        public int BaseType { get; set; }

        //数据类型(Text|Note|Integer|Money|Percent...)
        public int? DataType { get; set; }

        //数据选项(Code|PathFileName|RootPath|FullName...)
        public int? DataOption { get; set; }

        //定义长度
        public int? FieldLength { get; set; }

        //小数位
        public int? Scale { get; set; }

        //显示精度
        public int? DispScale { get; set; }


        //精度
        [NotMapped]
        public int Precision { get; set; }

        //表格®表格对齐：0左1居中2右自动3默认对齐
        public int Seq { get; set; }

        //排序
        public int OrderBy { get; set; }

        //统计字段：Y/N or S/NULL？字段都会添加聚合函数，要区分那些字段添加那些统计
        public bool? Query { get; set; }

        //键字段
        public bool PrimaryKey { get; set; }

        //规格
        public string SpecId { get; set; }

        //规格种类
        public int? SpecType { get; set; }

        //规格内容
        [NotMapped]
        public ICollection<IdNameUnitEntity> SpecItems { get; set; }

        //获取/规格码条件
        public int? CondId { get; set; }

        //规格码
        [NotMapped]
        public string SpecName { get; set; }

        //所属表样，关联表样的Name字段，即Sheet0.xml中Name，sheet对应文件表样名称，填写说明表样字段对应文件为Main表，以后其他表样则跟随DataSheetEntity.Name
        public string SheetName { get; set; }

        //##别名
        public string AreaAlias { get; set; }

        //##单元格位置
        public string FieldRange { get; set; }

        //##表格®表格类型：0一般L列表Group分组Link表间链接
        public int? ExtType { get; set; }

        //##表格®连续内容单元格：0无1合并2显示3隐藏
        public int? AutoMerge { get; set; }

        //##表格®允许复制
        public bool? Copyable { get; set; }

        //表格®表格录入部分
        public bool? Editable { get; set; }

        //##表格®录入部分的类型
        public string EditInfo { get; set; }

        //##表格®单元格不能为空
        public bool? Required { get; set; }

        //##表格®录入校验
        public string ValidateInfo { get; set; }

        //##表格®隐藏0
        public bool? Hide { get; set; }

        //##表格®数据是否显示在表格中
        public bool Visible { get; set; }

        /// <summary>
        /// These three nullable flags start as false rather than null, so they are null only when
        /// explicitly assigned null, for example by a database read of a null column.
        /// </summary>
        public bool? LocalPrimary { get; set; } = false;

        public bool? LocalUnique { get; set; } = false;

        public bool? Unique { get; set; } = false;

        //##表格®预留1(手机隐藏)
        public bool PhonePageHide { get; set; }

        //##表格®预留2(手机隐藏)
        public bool PhonePreviewHide { get; set; }

        ///##本表连接为True
        [NotMapped]
        public bool Link { get; set; }

        //##显示日期和时间，pptty:DateTime
        public bool? ShowDateTime { get; set; }

        /// <summary>
        /// ExcelFormula and RawExcelFormula are stored side by side; nothing here keeps them in
        /// step, so code that edits one must update the other itself.
        /// </summary>
        public string ExcelFormula { get; set; }

        public string RawExcelFormula { get; set; }

        /// <summary>
        /// Creator and creation time are nullable here, unlike the non-nullable pair on
        /// CategoryEntity.
        /// </summary>
        public int? CreateUser { get; set; }

        public DateTime? CreateDate { get; set; }

        #endregion

        #region 非数据库字段

        /// <summary>
        /// Starts at 2 on every instance, including ones Entity Framework loads, since the property
        /// is unmapped and only the initializer sets it.
        /// </summary>
        [NotMapped]
        public int RowState { get; set; } = 2;

        #endregion
    }
}
