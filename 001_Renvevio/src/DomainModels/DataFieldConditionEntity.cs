/*
 * Stores one field filter rule for a data table: its condition in front-end, raw and compiled
 * form, the formatting and alert to apply, and the action it triggers. ExpressionInfo() hands out
 * one cached adapter per entity. That adapter works only with the Filter part: it stores compiled
 * bytes in AstFilter and reads its text from RawExpression. It also accepts front-end text,
 * parameters and referenced fields through SetFrontExpression.
 */
namespace Renvevio.DomainModels
{
    using System;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// 数据体字段过滤器设置
    /// </summary>
    public class DataFieldConditionEntity : NotificationEntityBase
    {
        /// <summary>
        /// 数据体字段过滤器ID
        /// </summary>
        public System.Int32 Id { get; set; }

        /// <summary>
        /// 所属资料库（模板、表单类型存在此属性）
        /// 非资料时为0，否则为所属资料主键ID
        /// </summary>
        public System.Int32 Owner { get; set; }

        /// <summary>
        /// 数据体
        /// </summary>
        public System.Int32 TableId { get; set; }

        /// <summary>
        /// 模板ID
        /// </summary>
        public System.Int32 TemplateId { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public System.String Name { get; set; }

        /// <summary>
        /// 可用性
        /// </summary>
        public System.Boolean State { get; set; }

        /// <summary>
        /// 表达式（前台）
        /// </summary>
        public System.String Expression { get; set; }

        /// <summary>
        /// 原始表达式
        /// </summary>
        public System.String RawExpression { get; set; }

        /// <summary>
        /// Compiled condition, stored and read by the adapter under ExpressionPart.Filter only.
        /// </summary>
        public byte[] AstFilter { get; set; }

        /// <summary>
        /// 相关字段
        /// </summary>
        public System.String ReferenceFields { get; set; }

        /// <summary>
        /// 粗体
        /// </summary>
        public System.Nullable<System.Int32> Bold { get; set; }

        /// <summary>
        /// 斜体
        /// </summary>
        public System.Nullable<System.Int32> Italics { get; set; }

        /// <summary>
        /// 下划线
        /// </summary>
        public System.Nullable<System.Int32> UnderLine { get; set; }

        /// <summary>
        /// 字体颜色
        /// </summary>
        public System.String FontColor { get; set; }

        /// <summary>
        /// 背景色
        /// </summary>
        public System.String BackgroundColor { get; set; }

        /// <summary>
        /// 执行顺序
        /// </summary>
        public System.Int32 Seq { get; set; }

        /// <summary>
        /// 表达式中的参数
        /// </summary>
        public System.String ExpressionParam { get; set; }

        /// <summary>
        /// 提示方式
        /// </summary>
        public System.Int32 AlertType { get; set; }

        /// <summary>
        /// 提示内容
        /// </summary>
        public System.String AlertMessage { get; set; }

        /// <summary>
        /// 应用位置
        /// (0上方 1下方 2无)
        /// </summary>
        public System.Int32 ApplyPosition { get; set; }

        /// <summary>
        /// 操作，带param参数
        /// </summary>
        public System.Int32 ActionId { get; set; }

        /// <summary>
        /// 操作
        /// 编辑（内容）
        /// </summary>
        public System.Int32 Operation { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public System.Nullable<System.DateTime> CreateDate { get; set; }

        /// <summary>
        ///     运行时附加数值
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public JObject Param { get; set; }

        /// <summary>
        /// Cached adapter created on the first ExpressionInfo call; later calls reuse it.
        /// </summary>
        private IExpressionInfo _expressionInfo;

        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new DataFieldConditionEntityExpressionInfo(this);
        }

        private class DataFieldConditionEntityExpressionInfo : ExpressionInfoBase<DataFieldConditionEntity>
        {
            public DataFieldConditionEntityExpressionInfo(DataFieldConditionEntity entity) : base(entity)
            {
            }

            /// <summary>
            /// Writes AstFilter for the Filter part; every other part is ignored without error.
            /// </summary>
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                if (part == ExpressionPart.Filter)
                {
                    Entity.AstFilter = value;
                }
            }

            /// <summary>
            /// Sets the three front-end properties together in one call; the arguments are stored
            /// as given, so a null argument clears the matching property.
            /// </summary>
            public override void SetFrontExpression(string expr, string param, string reference)
            {
                Entity.Expression = expr;
                Entity.ExpressionParam = param;
                Entity.ReferenceFields = reference;
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                // Only Filter maps to stored bytes; any other part gives null.
                value = part switch
                {
                    ExpressionPart.Filter => Entity.AstFilter,
                    _ => null
                };

                // True only when the array has at least one byte; an empty array is still returned
                // in value but counts as missing.
                return value is {Length: > 0};
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                // The string form for Filter comes from RawExpression, not from Expression, which
                // is the property SetFrontExpression writes; text set through SetFrontExpression
                // is therefore not what this method returns.
                s = part switch
                {
                    ExpressionPart.Filter => Entity.RawExpression,
                    _ => null
                };

                // A null or empty RawExpression reports false, so an unset condition reads as
                // absent.
                return !string.IsNullOrEmpty(s);
            }
        }
    }
}
