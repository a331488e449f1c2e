/*
 * Describes a style action on a template: its order, state and timing, a filter in text, raw and
 * byte-array AST forms, an expression, a workflow link, offsets, a direction and a mobile field.
 * Every property writes through SetWithNotify. ExpressionInfo exposes only the filter to the
 * expression code. Its nested adapter reads and writes Filter and AstFilter and ignores every
 * other ExpressionPart, so Expression, RawFilter and ReferenceFields cannot be reached through it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class TemplateStyleActionEntity : NotificationEntityBase
    {
        private int _id;
        private int _owner;
        private string _name;
        private int _seq;
        private bool _state;
        private int _timing;
        private string _filter;
        private string _rawFilter;
        private byte[] _astFilter;
        private string _expression;
        private string _referenceFields;
        private bool _applyWorkFlow;
        private int? _workFlowId;
        private string _activityIdList;
        private int _originField;
        private int _headOffset;
        private int _tailOffset;
        private int _direction;
        private int _action;
        private string _mobileField;

        public int Id { get => _id; set => SetWithNotify(value, ref _id); }

        public int Owner { get => _owner; set => SetWithNotify(value, ref _owner); }

        public string Name { get => _name; set => SetWithNotify(value, ref _name); }

        public int Seq { get => _seq; set => SetWithNotify(value, ref _seq); }

        public bool State { get => _state; set => SetWithNotify(value, ref _state); }

        public int Timing { get => _timing; set => SetWithNotify(value, ref _timing); }

        public string Filter { get => _filter; set => SetWithNotify(value, ref _filter); }

        public string RawFilter { get => _rawFilter; set => SetWithNotify(value, ref _rawFilter); }

        public byte[] AstFilter { get => _astFilter; set => SetWithNotify(value, ref _astFilter); }

        public string Expression { get => _expression; set => SetWithNotify(value, ref _expression); }

        public string ReferenceFields { get => _referenceFields; set => SetWithNotify(value, ref _referenceFields); }

        public bool ApplyWorkFlow { get => _applyWorkFlow; set => SetWithNotify(value, ref _applyWorkFlow); }

        public int? WorkFlowId { get => _workFlowId; set => SetWithNotify(value, ref _workFlowId); }

        public string ActivityIdList { get => _activityIdList; set => SetWithNotify(value, ref _activityIdList); }

        public int OriginField { get => _originField; set => SetWithNotify(value, ref _originField); }

        public int HeadOffset { get => _headOffset; set => SetWithNotify(value, ref _headOffset); }

        public int TailOffset { get => _tailOffset; set => SetWithNotify(value, ref _tailOffset); }

        public int Direction { get => _direction; set => SetWithNotify(value, ref _direction); }

        public int Action { get => _action; set => SetWithNotify(value, ref _action); }

        public string MobileField { get => _mobileField; set => SetWithNotify(value, ref _mobileField); }

        #region ExpressionInfo

        private IExpressionInfo _expressionInfo;

        /// <summary>
        /// The ??= builds the adapter on the first call and returns that same instance afterwards.
        /// The adapter reads Entity's properties at each call rather than copying them, so later
        /// edits show up without rebuilding it.
        /// </summary>
        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new TemplateStyleActionEntityExpressionInfo(this);
        }

        private class TemplateStyleActionEntityExpressionInfo : ExpressionInfoBase<TemplateStyleActionEntity>
        {
            public TemplateStyleActionEntityExpressionInfo(TemplateStyleActionEntity entity) : base(entity)
            {
            }

            /// <summary>
            /// Only ExpressionPart.Filter is stored. Any other part is silently dropped instead of
            /// raising an error.
            /// </summary>
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                if (part == ExpressionPart.Filter)
                {
                    Entity.AstFilter = value;
                }
            }

            /// <summary>
            /// Returns true only for a non-empty array. Example: with AstFilter set to new byte[0]
            /// and part Filter, value comes out as that empty array but the method returns false.
            /// Callers should test the return value, not whether value is null.
            /// </summary>
            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part == ExpressionPart.Filter ? Entity.AstFilter : null;
                return value != null && value.Length > 0;
            }

            /// <summary>
            /// True only when part is Filter and Filter is neither null nor empty. A filter made
            /// only of spaces still counts as present.
            /// </summary>
            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                s = part == ExpressionPart.Filter ? Entity.Filter : null;
                return !string.IsNullOrEmpty(s);
            }

        }

        #endregion
    }
}
