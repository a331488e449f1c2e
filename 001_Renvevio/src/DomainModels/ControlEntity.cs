/*
 * Holds one scheduled task's settings and exposes its expressions to the expression handling
 * through a private adapter. ExpressionInfo() builds one ControlEntityExpressionInfo per entity on
 * first call and returns that same instance afterwards. The adapter reads and writes this entity's
 * properties directly, so a value stored through it shows on the entity at once. The Master part
 * maps to AstQuery, the Filter part maps to Filter and AstFilter, and child expressions come from
 * the Relations list when it is loaded.
 */
namespace Renvevio.DomainModels
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;

    /// <summary>
    /// 任务调度
    /// </summary>
    public class ControlEntity : NotificationEntityBase
    {
        /// <summary>
        /// 任务id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 所属（资料空间id）
        /// </summary>
        public int Owner { get; set; }

        /// <summary>
        /// 任务名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 顺序
        /// </summary>
        public int Seq { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public bool State { get; set; }

        /// <summary>
        /// 是否启用工作流
        /// </summary>
        public bool ApplyWorkFlow { get; set; }

        /// <summary>
        /// 工作流程id
        /// </summary>
        public int? WorkFlowId { get; set; }

        /// <summary>
        /// 流程名称
        /// </summary>
        [NotMapped]
        public string WorkFlowName { get; set; }

        /// <summary>
        /// 流程节点Ids
        /// </summary>
        public string ActivityIdList { get; set; }

        /// <summary>
        /// 流程节点名称
        /// </summary>
        public string ActivityNameList { get; set; }
        /// <summary>
        /// 流程节点Ids
        /// </summary>
        [NotMapped]
        public IList<int> Activities { get; set; }

        /// <summary>
        /// 过滤条件(带Leaf节点的xml)
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// 原始过滤条件
        /// </summary>
        public string RawFilter { get; set; }

        /// <summary>
        /// Compiled form of the filter, read and written through the adapter under
        /// ExpressionPart.Filter; an empty array counts as absent.
        /// </summary>
        public byte[] AstFilter { get; set; }

        /// <summary>
        /// Compiled main query under ExpressionPart.Master; it has no string counterpart, so
        /// TryGetStringExpression reports false for Master.
        /// </summary>
        public byte[] AstQuery { get; set; }

        /// <summary>
        /// 提示消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 提前申请任务时间/小时
        /// </summary>
        public int ApplyTime { get; set; }

        /// <summary>
        /// 任务标题涉及字段
        /// </summary>
        public string ReferenceFields { get; set; }

        /// <summary>
        /// 操作涉及字段
        /// </summary>
        public string OperateFields { get; set; }

        /// <summary>
        /// 更新字段
        /// </summary>
        [NotMapped]
        public ICollection<IdNameUnitEntity> OperateField { get; set; }
        /// <summary>
        /// 操作类型
        /// </summary>
        public int? Operation { get; set; }

        /// <summary>
        /// 字段task/单据
        /// </summary>
        [NotMapped]
        public IList<ControlSourceEntity> Sources { get; set; }

        /// <summary>
        /// 字段关系
        /// </summary>
        [NotMapped]
        public IList<ControlSourceRelationEntity> Relations { get; set; }

        /// <summary>
        /// Cached adapter, created on the first ExpressionInfo call and tied to this instance.
        /// </summary>
        private IExpressionInfo _expressionInfo;

        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new ControlEntityExpressionInfo(this);
        }

        private class ControlEntityExpressionInfo : ExpressionInfoBase<ControlEntity>
        {
            public ControlEntityExpressionInfo(ControlEntity entity) : base(entity)
            {
            }

            /// <summary>
            /// When Relations is null the base class answer is used; otherwise each relation is
            /// asked for its own adapter, and the results go into a new list built on every call.
            /// </summary>
            public override IReadOnlyList<IExpressionInfo> Relations()
            {
                if (Entity.Relations == null)
                {
                    return base.Relations();
                }

                var relations = Entity.Relations.Select(e => e.ExpressionInfo()).ToList();
                return relations;
            }

            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                // Parts other than Master and Filter are ignored, leaving the entity unchanged.
                switch (part)
                {
                    case ExpressionPart.Master:
                        Entity.AstQuery = value;
                        break;
                    case ExpressionPart.Filter:
                        Entity.AstFilter = value;
                        break;
                }
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part switch
                {
                    ExpressionPart.Master => Entity.AstQuery,
                    ExpressionPart.Filter => Entity.AstFilter,
                    _ => null
                };

                // Returns true only for a non-empty array; an empty array is still passed out in
                // value but yields false, and any other part gives null and false.
                return value is {Length: > 0};
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                // Only the Filter part has a string form here, and it is read from Filter rather
                // than RawFilter; a null or empty Filter yields false.
                s = part switch
                {
                    ExpressionPart.Filter => Entity.Filter,
                    _ => null
                };

                return !string.IsNullOrEmpty(s);
            }
        }
    }
}
