/*
 * Classifies system-variable fragments by matching their text against a fixed set of names and
 * storing the matching SystemVariableType in the fragment's Id. Accept picks out SystemVariable
 * fragments. Resolve writes Id and reports whether a known name matched, and the overload that
 * takes a context just delegates to it.
 */
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
namespace Renvevio.Expressions
{
    public class ExpressoinSystemVariableResolver : Interfaces.IExpressionFragmentResolver
    {
        public bool Accept(SqlFragment fragment)
        {
            return fragment is SystemVariable;
        }

        public bool Resolve(SqlFragment fragment)
        {
            // Resolve relies on Accept having returned true for this fragment; a fragment of any
            // other type makes this cast throw an InvalidCastException.
            SystemVariable sysVar = (SystemVariable)fragment;
            // Matching is exact and case-sensitive on the whole Value string, with no trimming, so
            // any variation falls through to default.
            switch (sysVar.Value)
            {
                case "当前用户ID":
                    sysVar.Id = SystemVariableType.UserId;
                    break;
                case "当前用户姓名":
                    sysVar.Id = SystemVariableType.UserName;
                    break;
                case "当前用户登录名":
                    sysVar.Id = SystemVariableType.UserAccountName;
                    break;
                case "当前用户角色":
                    sysVar.Id = SystemVariableType.UserRoleName;
                    break;
                case "当前用户所在部门":
                    sysVar.Id = SystemVariableType.UserDepartment;
                    break;
                case "当前用户部门编号":
                    sysVar.Id = SystemVariableType.UserDepartmentCode;
                    break;
                case "当前用户兼职部门":
                    sysVar.Id = SystemVariableType.UserParttimeDepartment;
                    break;
                case "当前日期":
                    sysVar.Id = SystemVariableType.CurrentDate;
                    break;
                case "当前日期时间":
                    sysVar.Id = SystemVariableType.CurrentDateTime;
                    break;
                case "当前用户登陆IP":
                    sysVar.Id = SystemVariableType.UserLoginIp;
                    break;
                case "当前用户所在单位":
                    sysVar.Id = SystemVariableType.UserUnit;
                    break;
                case "当前用户单位编号":
                    sysVar.Id = SystemVariableType.UserUnitCode;
                    break;
                // Unrecognized text resets Id to None, overwriting any value set by an earlier
                // Resolve on the same fragment.
                default:
                    sysVar.Id = SystemVariableType.None;
                    break;
            }
            // True only when one of the listed names matched.
            return sysVar.Id != SystemVariableType.None;
        }

        /// <summary>
        /// The context is ignored; the result depends only on the fragment's text.
        /// </summary>
        public bool Resolve(SqlFragment fragment,ExpressionContext context)
        {
            return Resolve(fragment);
        }
    }
}
