/*
 * Describes one message template: the data source it reads, a filter, the receivers, the message
 * body and the fields it fills. ExpressionInfo() returns one cached adapter per entity that maps
 * three expression parts onto its properties. Master maps to AstQuery, Filter to Filter and
 * AstFilter, and Column to Content and AstContent. When Columns is loaded, the adapter's Columns()
 * lists the adapters of the template's field entities, so each field expression is handled through
 * its own InformationFieldEntity adapter.
 */
namespace Renvevio.DomainModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;

    /// <summary>
    /// 消息模板
    /// </summary>
    public class InformationEntity : NotificationEntityBase
    {
        /// <summary>
        /// 消息模板ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 所属（资料空间ID）
        /// </summary>
        public int Owner { get; set; }

        /// <summary>
        /// 消息模板名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 提前提醒时间/小时
        /// </summary>
        public int ApplyTime { get; set; }

        /// <summary>
        /// 目标源（对应表名）
        /// </summary>
        public int? TargetId { get; set; }

        /// <summary>
        /// 数据集类型(1:视图，2:视图，3:存储过程)
        /// </summary>
        public int? TargetMode { get; set; }

        /// <summary>
        /// 目标源名称（对应表名）
        /// </summary>
        public string TargetName { get; set; }

        /// <summary>
        /// 目标源原始表名（对应表名）
        /// </summary>
        public string TargetNativeName { get; set; }

        /// <summary>
        /// 过滤条件（xml）
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// 原始过滤条件
        /// </summary>
        public string RawFilter { get; set; }

        /// <summary>
        /// Compiled filter, read and written under ExpressionPart.Filter.
        /// </summary>
        public byte[] AstFilter { get; set; }

        /// <summary>
        /// Compiled main query under ExpressionPart.Master; there is no string form for it.
        /// </summary>
        public byte[] AstQuery { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public bool State { get; set; }

        /// <summary>
        /// 序列号
        /// </summary>
        public int Seq { get; set; }

        /// <summary>
        /// 创建用户
        /// </summary>
        public int CreateUser { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateDate { get; set; }

        /// <summary>
        /// 接收人
        /// </summary>
        public string Receiver { get; set; }

        /// <summary>
        /// 接收人名称, 列表显示用，不保存到数据库
        /// </summary>
        [NotMapped]
        public List<IdNameUnitEntity> ReceiverName { get; set; }

        /// <summary>
        /// 接收人类型 0：固定  1：引用
        /// </summary>
        public int ReceiverType { get; set; }

        /// <summary>
        /// 组织结构类型 0：用户  1：部门  2：角色
        /// </summary>
        public int OrgType { get; set; }

        /// <summary>
        /// 消息内容
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 原始内容
        /// </summary>
        public string RawContent { get; set; }

        /// <summary>
        /// Compiled message body, kept under ExpressionPart.Column, the same part whose string form
        /// is Content.
        /// </summary>
        public byte[] AstContent { get; set; }

        /// <summary>
        /// 处理人允许上报
        /// </summary>
        public bool AllowReport { get; set; }

        /// <summary>
        /// 消息内容涉及字段
        /// </summary>
        public string ReferenceFields { get; set; }

        /// <summary>
        /// 字段
        /// </summary>
        [NotMapped]
        public IList<InformationFieldEntity> Columns { get; set; }

        /// <summary>
        /// Adapter cache; null until ExpressionInfo is first called.
        /// </summary>
        private IExpressionInfo _expressionInfo;

        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new InformationEntityExpressionInfo(this);
        }

        private class InformationEntityExpressionInfo : ExpressionInfoBase<InformationEntity>
        {
            public InformationEntityExpressionInfo(InformationEntity entity) : base(entity)
            {
            }

            /// <summary>
            /// With Columns null the base class answer is returned. Otherwise a new list is built
            /// on each call from each field's ExpressionInfo, which InformationFieldEntity caches
            /// per field, so the same adapters come back every time.
            /// </summary>
            public override IReadOnlyList<IExpressionInfo> Columns()
            {
                if (Entity.Columns == null)
                {
                    return base.Columns();
                }

                var columns = Entity.Columns.Select(e => e.ExpressionInfo()).ToList();
                return columns;
            }

            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                // Unknown parts fall through the switch and change nothing.
                switch (part)
                {
                    case ExpressionPart.Master:
                        Entity.AstQuery = value;
                        break;
                    case ExpressionPart.Filter:
                        Entity.AstFilter = value;
                        break;
                    case ExpressionPart.Column:
                        Entity.AstContent = value;
                        break;
                }
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part switch
                {
                    ExpressionPart.Master => Entity.AstQuery,
                    ExpressionPart.Filter => Entity.AstFilter,
                    ExpressionPart.Column => Entity.AstContent,
                    _ => null
                };

                // Only a non-empty array counts: for example, a zero-length AstContent is still
                // placed in value, but the method returns false.
                return value is {Length: > 0};
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                // Filter reads Filter and Column reads Content; Master has no string form and
                // always yields null and false, as does any empty string.
                s = part switch
                {
                    ExpressionPart.Filter => Entity.Filter,
                    ExpressionPart.Column => Entity.Content,
                    _ => null
                };

                return !string.IsNullOrEmpty(s);
            }
        }
    }
}
