/*
 * Stores a command with a text filter, a raw filter and two binary AST blobs, and exposes the
 * expression parts through a lazily created IExpressionInfo adapter. ExpressionInfo() builds one
 * CommandEntityExpressionInfo per entity and caches it; that adapter maps ExpressionPart.Master to
 * AstCommand and ExpressionPart.Filter to AstFilter or Filter. Because the adapter reads and
 * writes the entity's public properties, every change it makes still goes through SetWithNotify.
 * The static using brings the nested ExpressionPart type into scope.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using static Renvevio.DomainModels.IExpressionInfo;

namespace Renvevio.DomainModels
{
    public class CommandEntity : NotificationEntityBase
    {
        private int _id;
        private int _owner;
        private int _type;
        private string _filter;
        private string _rawFilter;
        /// <summary>
        /// AstFilter and AstCommand are read and written by the adapter below as well as directly;
        /// an empty array counts as absent there.
        /// </summary>
        private byte[] _astFilter;
        private byte[] _astCommand;
        private int _createUser;
        private DateTime _createDate;

        private string _referenceFields;
        private int _templateId;

        public int Id
        {
            get => _id;
            set => SetWithNotify(value, ref _id);
        }

        public int Owner
        {
            get => _owner;
            set => SetWithNotify(value, ref _owner);
        }

        public int Type
        {
            get => _type;
            set => SetWithNotify(value, ref _type);
        }

        public string Filter
        {
            get => _filter;
            set => SetWithNotify(value, ref _filter);
        }

        public string RawFilter
        {
            get => _rawFilter;
            set => SetWithNotify(value, ref _rawFilter);
        }

        public byte[] AstFilter
        {
            get => _astFilter;
            set => SetWithNotify(value, ref _astFilter);
        }

        public byte[] AstCommand
        {
            get => _astCommand;
            set => SetWithNotify(value, ref _astCommand);
        }


        public int CreateUser
        {
            get => _createUser;
            set => SetWithNotify(value, ref _createUser);
        }

        public DateTime CreateDate
        {
            get => _createDate;
            set => SetWithNotify(value, ref _createDate);
        }

        public int TemplateId
        {
            get => _templateId;
            set => SetWithNotify(value, ref _templateId);
        }

        #region 非持久化
        /// <summary>
        /// An unmapped auto-property with no notification; it stays null unless code fills it after
        /// loading.
        /// </summary>
        [NotMapped]
        public String TemplateName { get; set; }

        public string ReferenceFields
        {
            get => _referenceFields;
            set => SetWithNotify(value, ref _referenceFields);
        }
        #endregion

        #region ExpressionInfo接口部分

        /// <summary>
        /// Cache for the adapter; null until ExpressionInfo() is first called.
        /// </summary>
        private IExpressionInfo _expressionInfo;
        /// <summary>
        /// The null-coalescing assignment creates the adapter on the first call and returns that
        /// same instance on every later call, so it stays bound to this entity.
        /// </summary>
        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ?? (_expressionInfo = new CommandEntityExpressionInfo(this));
        }

        /// <summary>
        /// Adapter over one CommandEntity; the base class receives the entity in its constructor
        /// and exposes it as Entity, which every method here reads or writes.
        /// </summary>
        private class CommandEntityExpressionInfo : ExpressionInfoBase<CommandEntity>
        {
            public CommandEntityExpressionInfo(CommandEntity entity) : base(entity)
            {

            }

            /// <summary>
            /// Only Master and Filter are stored; any other part falls through the switch and the
            /// value is dropped without error.
            /// </summary>
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                switch (part)
                {
                    case ExpressionPart.Master: Entity.AstCommand = value; break;
                    case ExpressionPart.Filter: Entity.AstFilter = value; break;
                }
            }

            /// <summary>
            /// Returns true only for a non-null, non-empty array: with AstFilter set to a
            /// zero-length array, value is that empty array and the result is false; any part other
            /// than Master or Filter yields null and false.
            /// </summary>
            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                switch (part)
                {
                    case ExpressionPart.Master: value = Entity.AstCommand; break;
                    case ExpressionPart.Filter: value = Entity.AstFilter; break;
                    default: value = null; break;
                }

                return value != null && value.Length > 0;
            }

            /// <summary>
            /// Only Filter has a text form here; asking for Master gives null and false even when
            /// AstCommand is set, RawFilter is never returned, and an empty Filter also gives
            /// false.
            /// </summary>
            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                switch (part)
                {
                    case ExpressionPart.Filter: s = Entity.Filter; break;
                    default: s = null; break;
                }
                return !String.IsNullOrEmpty(s);
            }
        }
        #endregion
    }
}
