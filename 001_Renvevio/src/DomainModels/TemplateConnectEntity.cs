/*
 * Holds a template connection's persisted settings and unmapped node lists, and exposes its
 * expressions through a private adapter that ExpressionInfo returns. The adapter stores Master AST
 * bytes in AstQuery and Condition AST bytes in ExecAstExpression. It reads the Condition string
 * from ExecFilter, and SetFrontExpression fills the three Exec text fields. It does not override
 * Columns or Relations, so those come from ExpressionInfoBase.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class TemplateConnectEntity : NotificationEntityBase
    {
        private class TemplateConnectEntityExpressionInfo : ExpressionInfoBase<TemplateConnectEntity>
        {
            public TemplateConnectEntityExpressionInfo(TemplateConnectEntity entity) : base(entity) { }

            /// <summary>
            /// Only Master and Condition are stored; Filter, Column and any other part are ignored
            /// without error.
            /// </summary>
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                switch (part)
                {
                    case ExpressionPart.Master:
                        Entity.AstQuery = value;
                        break;
                    case ExpressionPart.Condition:
                        Entity.ExecAstExpression = value;
                        break;
                }
            }

            /// <summary>
            /// Replaces ExecExpression, ExecParam and ExecReference in one call, and leaves
            /// ExecFilter and ExecAstExpression as they were.
            /// </summary>
            public override void SetFrontExpression(string expr, string param, string reference)
            {
                Entity.ExecExpression = expr;
                Entity.ExecParam = param;
                Entity.ExecReference = reference;
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part switch
                {
                    ExpressionPart.Master => Entity.AstQuery,
                    ExpressionPart.Condition => Entity.ExecAstExpression,
                    _ => null
                };

                // A null or empty array, or an unlisted part, gives false; even then the out value
                // may hold a zero-length array.
                return value != null && value.Length != 0;
            }

            /// <summary>
            /// Only Condition has a string form, taken from ExecFilter. Master has an AST but no
            /// string here.
            /// </summary>
            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                s = part switch
                {
                    ExpressionPart.Condition => Entity.ExecFilter,
                    _ => null
                };

                return !string.IsNullOrEmpty(s);
            }
        }
        /// <summary>
        /// Adapter created on the first ExpressionInfo call and cached for this instance.
        /// </summary>
        private IExpressionInfo _expressionInfo;


        public int Id { get; set; }

        public int Owner { get; set; }

        public bool State { get; set; }

        public string Name { get; set; }

        public string Alias { get; set; }

        public int Type { get; set; }

        public int? TimingType { get; set; }

        public int? FromSheet { get; set; }

        public string FromField { get; set; }

        public int? TargetMode { get; set; }

        public int TemplateId { get; set; }

        public int Seq { get; set; }


        public string ExecFilter { get; set; }

        public string ExecExpression { get; set; }
        public byte[] ExecAstExpression { get; set; }
        public string ExecReference { get; set; }
        public string ExecParam { get; set; }

        public byte[] AstQuery { get; set; }

        [NotMapped]
        public string TemplateName { get; set; }

        public bool HistoryEnable { get; set; }

        public int ConnectType { get; set; }
        public int ConnectFlag { get; set; }
        public string PreviewField { get; set; }

        /// <summary>
        /// PreviewFields is unmapped, and nothing in this class derives it from the persisted
        /// PreviewField string, so the two must be set separately.
        /// </summary>
        [NotMapped]
        public IList<int> PreviewFields { get; set; }

        public int OpenType { get; set; }

        public string UnhandleMessage { get; set; }


        /// <summary>
        /// Nodes and LinkNodes share one node type and are both unmapped, so neither is loaded with
        /// the connection.
        /// </summary>
        [NotMapped]
        public IList<TemplateConnectNodeEntity> Nodes { get; set; }
        [NotMapped]
        public IList<TemplateConnectNodeEntity> LinkNodes { get; set; }

        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new TemplateConnectEntityExpressionInfo(this);
        }
    }
}
