/*
 * Holds a query formula's persisted settings together with its unmapped column, source and
 * relation lists. It exposes its expressions through a private adapter that ExpressionInfo
 * returns. The adapter reads and writes the entity's own properties: AST byte arrays go to
 * AstQuery, AstFilter or ConditionAstExpression according to the ExpressionPart, string
 * expressions come from Filter or ExecFilter, and SetFrontExpression fills the three condition
 * text fields. Columns and Relations ask each child for its own adapter, so those lists must be
 * assigned before the calls if their expressions are to be included.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Renvevio.DomainModels
{
    public class QueryFormulaEntity : NotificationEntityBase
    {
        /// <summary>
        /// Keeps no copies of its own: every member reads or writes properties of Entity, so a
        /// change made through the adapter shows on the entity at once.
        /// </summary>
        private class QueryFormulaEntityExpressionInfo : ExpressionInfoBase<QueryFormulaEntity>
        {
            public QueryFormulaEntityExpressionInfo(QueryFormulaEntity entity) : base(entity) { }

            /// <summary>
            /// Returns one adapter per column, in list order. An empty Columns list yields an empty
            /// list, while a null list falls back to the base result. Sources never appear here.
            /// </summary>
            public override IReadOnlyList<IExpressionInfo> Columns()
            {
                if (Entity.Columns == null)
                {
                    return base.Columns();
                }

                // A new list is built on each call, so an earlier result does not pick up columns
                // added later.
                var result = Entity.Columns
                    .Select(e => e.ExpressionInfo()).ToList();

                return result;
            }

            /// <summary>
            /// Follows the same rule as Columns, but over Relations, calling ExpressionInfo on each
            /// relation entity.
            /// </summary>
            public override IReadOnlyList<IExpressionInfo> Relations()
            {
                if (Entity.Relations == null)
                {
                    return base.Relations();
                }

                var result = Entity.Relations
                    .Select(e => e.ExpressionInfo()).ToList();

                return result;
            }

            /// <summary>
            /// Stores bytes only for Master, Filter or Condition. Any other part falls through the
            /// switch and leaves the entity unchanged.
            /// </summary>
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                switch (part)
                {
                    case ExpressionPart.Master:
                        Entity.AstQuery = value;
                        break;
                    case ExpressionPart.Filter:
                        Entity.AstFilter = value;
                        break;
                    case ExpressionPart.Condition:
                        Entity.ConditionAstExpression = value;
                        break;
                }
            }

            /// <summary>
            /// Maps a part to its stored AST; parts not listed yield null.
            /// </summary>
            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part switch
                {
                    ExpressionPart.Master => Entity.AstQuery,
                    ExpressionPart.Filter => Entity.AstFilter,
                    ExpressionPart.Condition => Entity.ConditionAstExpression,
                    _ => null
                };

                // An empty array counts as absent: for a zero-length AstFilter the out value is
                // that empty array, but the method returns false.
                return value != null && value.Length != 0;
            }

            /// <summary>
            /// Only Filter and Condition have a string form. Condition reads ExecFilter rather than
            /// ConditionExpression, which SetFrontExpression writes. Master gives null and false.
            /// </summary>
            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                s = part switch
                {
                    ExpressionPart.Filter => Entity.Filter,
                    ExpressionPart.Condition => Entity.ExecFilter,
                    _ => null
                };

                return !string.IsNullOrEmpty(s);
            }

            /// <summary>
            /// Overwrites all three condition text fields together, so a null argument clears the
            /// matching field.
            /// </summary>
            public override void SetFrontExpression(string expr, string param, string reference)
            {
                Entity.ConditionExpression = expr;
                Entity.ConditionParam = param;
                Entity.ConditionRefenence = reference;
            }
        }
        /// <summary>
        /// Holds the adapter, created on the first ExpressionInfo call and reused afterwards by
        /// this instance.
        /// </summary>
        private IExpressionInfo _expressionInfo;

        public int Id { get; set; }

        public int Owner { get; set; }

        public int Type { get; set; }

        public string Name { get; set; }

        public bool State { get; set; }

        public int ApplyTime { get; set; }

        public bool ShowFirstN { get; set; }

        public int TopValue { get; set; }

        public bool Distinct { get; set; }

        public bool CleanPart { get; set; }

        public bool CleanAll { get; set; }

        public int CleanTiming { get; set; }

        public bool CleanBlank { get; set; }

        public bool Sort { get; set; }

        public bool KeepRowCol { get; set; }

        public bool Mobile { get; set; }

        public int? FirstKey { get; set; }

        public string FirstOrderBy { get; set; }

        public int? SecondKey { get; set; }

        public string SecondKeyType { get; set; }

        public int? ThirdKey { get; set; }

        public string ThirdKeyType { get; set; }

        public string Filter { get; set; }

        public string RawFilter { get; set; }

        public byte[] AstFilter { get; set; }

        public byte[] AstQuery { get; set; }

        public int TableId { get; set; }

        public int Seq { get; set; }

        public bool ApplyWorkFlow { get; set; }

        public int? WorkFlowId { get; set; }

        public string ActivityIdList { get; set; }
        public string ActivityNameList { get; set; }

        


        /// <summary>
        /// These three lists are excluded from database mapping by NotMapped, so they stay null
        /// until assigned, which makes the adapter fall back to the base results.
        /// </summary>
        [NotMapped]
        public IList<QueryFormulaFieldEntity> Columns { get; set; }

        [NotMapped]
        public IList<QueryFormulaSourceEntity> Sources { get; set; }

        [NotMapped]
        public IList<QueryFormulaRelationEntity> Relations { get; set; }

        /// <summary>
        /// The adapter returns this value as the Condition string expression.
        /// </summary>
        public string ExecFilter { get; set; }

        public string ConditionExpression { get; set; }
        public byte[] ConditionAstExpression { get; set; }
        public string ConditionRefenence { get; set; }
        public string ConditionParam { get; set; }

        public string InputParam { get; set; }
        //存储当前对象关联出来的字段列表
        public string FillingFields { get; set; }
        //存储当前数据匹配的字段
        public string MatchFields { get; set; }

        //存储数据匹配的触发字段
        public string TriggerFields { get; set; }
        //存储数据读入是否自动匹配
        public bool AutoMatch { get; set; }
        public string ReferenceFields { get; set; }
        //字段值是否进行分类展示
        public bool Classify { get; set; }
        //需要查询的分类展示字段集合及分类依据，以“字段ID，依据”分组格式存储
        public string ClassifySet { get; set; }
        //字段值间的分隔符
        public int Delimiter { get; set; }

        /// <summary>
        /// Creates and stores the adapter on the first call only. Its Columns and Relations are
        /// still rebuilt from the current lists every time they are called.
        /// </summary>
        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new QueryFormulaEntityExpressionInfo(this);
        }

        public int CreateUser { get; set; }

        public DateTime CreateDate { get; set; }
    }
}
