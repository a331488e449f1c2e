/*
 * Turns system-variable parameters of a parsed expression into values of the logged-in user, read
 * through the user context accessor. Accept picks DynamicExpressionParameter instances of System
 * type whose AST node is a SystemVariable other than the current date and the current date-time,
 * which are left to other sources. AddDbParameter and GetDbParameter then map the variable's Id to
 * one UserContext property. The first writes an input DbParameter onto a command, and the second
 * returns a name, CLR type and value tuple. Both support the same ten Ids and give up on any
 * other.
 */
using System;
using System.Data;
using System.Data.Common;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
  /// <summary>
  /// 注入登陆用户的各种基础信息
  /// </summary>
  /// <remarks>
  /// 文档：
  /// - 当期登陆用户的ID(guid) {{用户ID}}
  /// - 当期登陆用户的姓名 {{姓名}}
  /// - 当前登陆用户的登陆名 {{登陆名}}
  /// - 当期登陆用户的角色组合（逗号分割） {{逗号分割}}
  /// - 当期登陆用户的工作组名 {{工作组名}}
  /// - 当期登陆用户工作组的Code  {{工作组Code}}
  /// - 当期登陆用户的兼任工作组的名字 自定义按工作组配置，多个的话逗号分隔 {{兼任工作角色组}}
  /// - 当期登陆用户所在的IP
  /// - 当期登陆用户的所在公司
  /// - 当期登陆用户所在的公司Code
  /// </remarks>
  public class ContextValueSource : IParameterValueSource
  {
    /// <summary>
    /// Supplies the current user; this source keeps no user data of its own.
    /// </summary>
    private readonly IUserContextAccessor _contextAccessor;

    public ContextValueSource(IUserContextAccessor contextAccessor)
    {
      _contextAccessor = contextAccessor;
    }

    /// <summary>
    /// Read through the accessor on every use, so each parameter gets the UserContext that is
    /// current at the time of the call, not one captured at construction.
    /// </summary>
    private DomainModels.UserContext Profile => _contextAccessor.UserContext;

    /// <summary>
    /// Fixed ordering value; the other sources in this folder use 0 and 3.
    /// </summary>
    public int Priority => 2;

    /// <summary>
    /// Accept(T)若不实现相应逻辑返回false，则VolatileValueProvider总是拒绝响应
    /// </summary>
    public bool Accept(IRelationalParameter parameter)
    {
      // Identifier包括：
      // 1 CurrentUserId
      // 2 CurrentUserName
      // 3 CurrentUserLoginName
      // 4 CurrentUserRoles
      // 5 CurrentUserDepName
      // 6 CurrentUserDepCode
      // 7 CurrentUserPartTimeDepName
      // 10 IP
      // 11 CurrentUserUnitName
      // 12 CurrentUserUnitCode
      return parameter is DynamicExpressionParameter ep &&
             ep.Type == DomainModels.ParameterType.System &&
             ep.AstNode is SystemVariable e && e.Id != SystemVariableType.CurrentDateTime && e.Id != SystemVariableType.CurrentDate;
    }

    /// <summary>
    /// Expects a parameter that Accept has taken: the parameter is cast to
    /// DynamicExpressionParameter and its SystemVariable node is read without a null check. Each
    /// supported Id becomes an input parameter named after InvariantName; UserId is typed Int32 and
    /// the other nine are typed String. Returns true only when the parameter was added.
    /// </summary>
    public bool AddDbParameter(DbCommand command, IRelationalParameter parameter)
    {
      var valueNode = (parameter as DynamicExpressionParameter)?.AstNode as SystemVariable;
      // 不支持的类型不添加到参数集合中
      var result = true;
      // Created before the Id is checked, so an unsupported Id still creates a parameter object,
      // which is then dropped instead of added.
      var commandParameter = command.CreateParameter();
      commandParameter.ParameterName = parameter.InvariantName;
      commandParameter.Direction = ParameterDirection.Input;
      switch (valueNode.Id)
      {
        case SystemVariableType.UserId:
          commandParameter.DbType = DbType.Int32;
          commandParameter.Value = Profile.Id;
          break;
        case SystemVariableType.UserName:
          commandParameter.DbType = DbType.String;
          commandParameter.Value = Profile.Name;
          break;
        case SystemVariableType.UserAccountName:
          commandParameter.DbType = DbType.String;
          commandParameter.Value = Profile.LoginName;
          break;
        case SystemVariableType.UserRoleName:
          commandParameter.DbType = DbType.String;
          commandParameter.Value = Profile.Roles;
          break;
        case SystemVariableType.UserDepartment:
          commandParameter.DbType = DbType.String;
          commandParameter.Value = Profile.DeptName;
          break;
        case SystemVariableType.UserDepartmentCode:
          commandParameter.DbType = DbType.String;
          commandParameter.Value = Profile.DeptCode;
          break;
        case SystemVariableType.UserParttimeDepartment:
          commandParameter.DbType = DbType.String;
          commandParameter.Value = Profile.PartTimeDeptName;
          break;
        case SystemVariableType.UserLoginIp:
          commandParameter.DbType = DbType.String;
          commandParameter.Value = Profile.Ip;
          break;
        case SystemVariableType.UserUnit:
          commandParameter.DbType = DbType.String;
          commandParameter.Value = Profile.UnitName;
          break;
        case SystemVariableType.UserUnitCode:
          commandParameter.DbType = DbType.String;
          commandParameter.Value = Profile.UnitCode;
          break;
        // Any Id with no case here, including an accepted variable not listed above, adds nothing
        // and makes the method return false.
        default:
          result = false;
          break;
      }

      // Adding only on success keeps the command's parameter collection free of entries with no
      // value set.
      if (result)
      {
        command.Parameters.Add(commandParameter);
      }

      return result;
    }

    /// <summary>
    /// Does the same mapping as AddDbParameter without a command: the type defaults to string and
    /// becomes int only for UserId. For an unsupported Id the default tuple is returned, with Name,
    /// Type and Value all null.
    /// </summary>
    public (string Name, Type Type, object Value) GetDbParameter(IRelationalParameter parameter)
    {
      var valueNode = (parameter as DynamicExpressionParameter)?.AstNode as SystemVariable;
      var result = true;
      var parameterType = typeof(string);
      object parameterValue = null;
      switch (valueNode.Id)
      {
        case SystemVariableType.UserId:
          parameterType = typeof(int);
          parameterValue = Profile.Id;
          break;
        case SystemVariableType.UserName:
          parameterValue = Profile.Name;
          break;
        case SystemVariableType.UserAccountName:
          parameterValue = Profile.LoginName;
          break;
        case SystemVariableType.UserRoleName:
          parameterValue = Profile.Roles;
          break;
        case SystemVariableType.UserDepartment:
          parameterValue = Profile.DeptName;
          break;
        case SystemVariableType.UserDepartmentCode:
          parameterValue = Profile.DeptCode;
          break;
        case SystemVariableType.UserParttimeDepartment:
          parameterValue = Profile.PartTimeDeptName;
          break;
        case SystemVariableType.UserLoginIp:
          parameterValue = Profile.Ip;
          break;
        case SystemVariableType.UserUnit:
          parameterValue = Profile.UnitName;
          break;
        case SystemVariableType.UserUnitCode:
          parameterValue = Profile.UnitCode;
          break;
        default:
          result = false;
          break;
      }

      // Example: a UserName variable with InvariantName "p0" yields ("p0", typeof(string),
      // Profile.Name).
      return result ? (parameter.InvariantName, parameterType, parameterValue) : default;
    }
  }
}
