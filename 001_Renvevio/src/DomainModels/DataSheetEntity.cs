/*
 * Describes a data sheet with its table name, type, display margins, range, state and deletion
 * flag, using auto-properties that do not call SetWithNotify. Its fields live in the unmapped
 * Children list of DataFieldEntity, which code must assemble after loading. RowState, MappingName,
 * Var and ModifiedOn are likewise in-memory values that are never written to the database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class DataSheetEntity : NotificationEntityBase
    {
        #region 数据库字段

        /// <summary>
        /// Id and Owner are non-nullable and start at 0 on a new instance.
        /// </summary>
        public int Id { get; set; }

        public int Owner { get; set; }

        //规格名称
        public string NormalizedName { get; set; }

        //数据库名称
        public string TableName { get; set; }

        //数据库别名
        [NotMapped]
        public string MappingName { get; set; }

        //表格名称
        public string Name { get; set; }

        //类型0明细Group库存1统计Stat工单/计划2查询Query
        public int Type { get; set; }

        //表样名称
        public string SheetName { get; set; }

        //隐藏
        public bool Hide { get; set; }

        //建立数据表
        public bool Created { get; set; }

        //表格®表格类型：0一般L列表Group分组Link表间链接
        public int? ExtType { get; set; }

        //表格®左外延(列)
        public int? LeftMargin { get; set; }

        //表格®右外延
        public bool RightExt { get; set; }

        //表格®上外延(行)
        public int? TopMargin { get; set; }

        //表格®下外延
        public bool BottomExt { get; set; }

        //顺序
        public int Seq { get; set; }

        //##区域
        public string TableRange { get; set; }

        //##别名
        public string AreaAlias { get; set; }

        //启用
        public bool State { get; set; }

        //是否删除
        public bool IsDeleted { get; set; }

        //##激活表格间隔色功能
        public bool IntervalActive { get; set; }

        //##表格间隔颜色
        public string IntervalColor { get; set; }

        /// <summary>
        /// Nullable creator and creation time, matching DataFieldEntity.
        /// </summary>
        public int? CreateUser { get; set; }

        public DateTime? CreateDate { get; set; }

        /// <summary>
        /// A non-nullable int that defaults to 0 when never set.
        /// </summary>
        public int ValidateOption { get; set; }
        #endregion

        #region 非数据库字段

        /// <summary>
        /// Null until code fills it; adding fields to this list does not persist them, as the list
        /// is unmapped.
        /// </summary>
        [NotMapped]
        public IList<DataFieldEntity> Children { get; set; }

        /// <summary>
        /// Starts at 2 on every instance, the same default as DataFieldEntity.RowState.
        /// </summary>
        [NotMapped]
        public int RowState { get; set; } = 2;

        #endregion
        // Not in the sheet table: set while renaming references, kept in memory only
        [NotMapped]
        public string Var { get; set; }
        /// <summary>
        /// Null unless code sets it; like Var it exists only in memory.
        /// </summary>
        [NotMapped]
        public DateTime? ModifiedOn { get; set; }
    }
}
