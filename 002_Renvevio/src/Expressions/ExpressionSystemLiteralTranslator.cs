/*
 * Turns a recognised system-variable node into SQL literal text, built from the current user
 * context or the local clock. Accept rejects nodes whose Id is None, and Translate then switches
 * on the Id to pick one value. User text fields are wrapped in single quotes with any embedded
 * quotes doubled, while the user id is emitted bare.
 */
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    public class ExpressionSystemLiteralTranslator : IExpressionFragmentTranslator
    {
        public bool Accept(SqlFragment fragment, ExpressionContext context)
        {

            return fragment is SystemVariable systemVariable && systemVariable.Id != SystemVariableType.None;

        }

        public string Translate(SqlFragment fragment, ExpressionContext context)
        {
            var systemVariable = fragment as SystemVariable;
            // When no user context is available, an empty UserContext is used instead, so every
            // user field is read from its default values rather than throwing.
            var uctx = context.UserContextAccessor.UserContext ?? new UserContext();
            string result = null;
            // Relies on Accept having returned true, because a fragment that is not a
            // SystemVariable makes systemVariable null here. An Id with no case below leaves
            // result null.
            switch (systemVariable.Id)
            {
                case SystemVariableType.UserId:
                    // Emitted unquoted, as a bare numeric literal.
                    result = uctx.Id.ToString();
                    break;
                case SystemVariableType.UserName:
                    result = $"'{Escape(uctx.Name)}'";
                    break;
                case SystemVariableType.UserAccountName:
                    result = $"'{Escape(uctx.LoginName)}'";
                    break;
                case SystemVariableType.UserRoleName:
                    result = $"'{Escape(uctx.Roles)}'";
                    break;
                case SystemVariableType.UserDepartment:
                    result = $"'{Escape(uctx.DeptName)}'";
                    break;
                case SystemVariableType.UserDepartmentCode:
                    result = $"'{Escape(uctx.DeptCode)}'";
                    break;
                case SystemVariableType.UserParttimeDepartment:
                    result = $"'{Escape(uctx.PartTimeDeptName)}'";
                    break;
                case SystemVariableType.CurrentDate:
                    // Date only, taken from the local machine clock; CurrentDateTime below adds
                    // the time of day down to the second.
                    result = $"'{System.DateTime.Today:yyyy-MM-dd}'";
                    break;
                case SystemVariableType.CurrentDateTime:
                    result = $"'{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}'";
                    break;
                case SystemVariableType.UserLoginIp:
                    result = $"'{Escape(uctx.Ip)}'";
                    break;
                case SystemVariableType.UserUnit:
                    result = $"'{Escape(uctx.UnitName)}'";
                    break;
                case SystemVariableType.UserUnitCode:
                    result = $"'{Escape(uctx.UnitCode)}'";
                    break;
            }

            return result;
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside its SQL string literal: O'Brien
        /// becomes O''Brien and is emitted as 'O''Brien'. A null value yields null, which
        /// interpolates as nothing between the quotes.
        /// </summary>
        private static string Escape(object value)
        {
            return value?.ToString()?.Replace("'", "''");
        }
    }
}
