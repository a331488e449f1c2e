/*
 * Holds a template hyperlink's settings and its unmapped field, preview and node lists, and
 * exposes its expressions through a private adapter that ExpressionInfo returns. The adapter
 * matches the one on TemplateConnectEntity: Master AST goes to AstQuery, Condition AST to
 * ExecAstExpression, the Condition string comes from ExecFilter, and SetFrontExpression fills
 * ExecExpression, ExecParam and ExecReference.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Renvevio.DomainModels;

namespace Renvevio.DomainModels
{
    public class TemplateHyperLinkEntity : NotificationEntityBase
    {
        private class TemplateHyperLinkEntityExpressionInfo : ExpressionInfoBase<TemplateHyperLinkEntity>
        {
            public TemplateHyperLinkEntityExpressionInfo(TemplateHyperLinkEntity entity) : base(entity) { }

            /// <summary>
            /// Parts other than Master and Condition fall through and change nothing.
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
            /// Replaces all three Exec text fields together and leaves ExecFilter, which is read
            /// back as the Condition string, as it was.
            /// </summary>
            public override void SetFrontExpression(string expr, string param, string reference)
            {
                Entity.ExecExpression = expr;
                Entity.ExecParam = param;
                Entity.ExecReference = reference;
            }

            public override  bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part switch
                {
                    ExpressionPart.Master => Entity.AstQuery,
                    ExpressionPart.Condition => Entity.ExecAstExpression,
                    _ => null
                };

                // False for a null or zero-length array and for unlisted parts; a zero-length
                // array still comes back through the out value.
                return value != null && value.Length != 0;
            }

            /// <summary>
            /// Only Condition yields a string; Master, Filter and every other part give null and
            /// false.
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
        /// Adapter built on the first ExpressionInfo call and reused afterwards.
        /// </summary>
        private IExpressionInfo _expressionInfo;

        public int Id { get; set; }

        public int Owner { get; set; }

        public string Name { get; set; }

        public string Alias { get; set; }

        public int? TimingType { get; set; }

        public int? FromSheet { get; set; }

        public string FromField { get; set; }

        /// <summary>
        /// Fields and PreviewFields are unmapped lists beside the persisted FromField and
        /// PreviewField strings. This class derives neither from the other, so both must be set.
        /// </summary>
        [NotMapped]
        public IList<int> Fields { get; set; }

        public int? TargetMode { get; set; }

        public int TemplateId { get; set; }

        [NotMapped]
        public string TemplateName { get; set; }

        public int Seq { get; set; }

        public string PreviewField { get; set; }

        [NotMapped]
        public IList<int> PreviewFields { get; set; }

        public int HyperLinkType { get; set; }

        public int ActionType { get; set; }

        public int TriggerType { get; set; }

        public string ExecFilter { get; set; }
        
        public string ExecExpression { get; set; }
        public byte[] ExecAstExpression { get; set; }
        public string ExecReference { get; set; }
        public string ExecParam { get; set; }

        public byte[] AstQuery { get; set; }

        /// <summary>
        /// Starts true on every new instance, whereas State on TemplateConnectEntity starts false.
        /// </summary>
        public bool State { get; set; } = true;

        
        /// <summary>
        /// Declared as ICollection rather than IList as on the connection entity, so nodes cannot
        /// be indexed by position.
        /// </summary>
        [NotMapped]
        public ICollection<TemplateHyperLinkNodeEntity> Nodes { get; set; }

        /// <summary>
        /// Returns the same adapter on every call for this instance.
        /// </summary>
        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new TemplateHyperLinkEntityExpressionInfo(this);
        }
    }
}
