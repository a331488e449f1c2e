/*
 * Gives any entity a do-nothing IExpressionInfo: it reports no relations, columns or expressions
 * and ignores writes. A subclass overrides only the parts its entity actually stores.
 */
using System;
using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    public class ExpressionInfoBase<T> : IExpressionInfo where T : NotificationEntityBase
    {
        public ExpressionInfoBase(T entity)
        {
            Entity = entity;
        }

        protected T Entity { get; }

        public IExpressionPackage AstPackage()
        {
            // Delegates to the wrapped entity, so the entity passed to the constructor must not be
            // null.
            return Entity.AstPackage();
        }

        /// <summary>
        /// One shared empty array serves every instance and both list methods.
        /// </summary>
        private static readonly IReadOnlyList<IExpressionInfo> EmptyInfoList = Array.Empty<IExpressionInfo>();

        public virtual IReadOnlyList<IExpressionInfo> Relations()
        {
            return EmptyInfoList;
        }

        public virtual IReadOnlyList<IExpressionInfo> Columns()
        {
            return EmptyInfoList;
        }

        public virtual bool TryGetStringExpression(ExpressionPart part, out string s)
        {
            // Reports failure with an empty string rather than null; overrides may differ.
            s = string.Empty;
            return false;
        }

        public virtual bool TryGetAstExpression(ExpressionPart part, out byte[] value)
        {
            value = null;
            return false;
        }

        public virtual void SetAstExpression(ExpressionPart part, byte[] value)
        {
        }

        public virtual void SetFrontExpression(string expr, string param, string reference)
        {
        }
    }
}
