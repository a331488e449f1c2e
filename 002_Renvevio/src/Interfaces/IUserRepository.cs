/*
 * Declares user operations: adding, updating, patching, listing and deleting users, plus
 * department, permission, photo and email updates. It also declares per-user queries for
 * templates, workflows, strategies and their categories, and statistics. Further members cover
 * report conflict and permission checks and registration with a login provider. Many queries take
 * expression predicates, and the category lookups take lists of ids.
 */
using re=System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore.ChangeTracking;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
	public interface IUserRepository : IRepositoryBase
	{
		Task AddUser(UserEntity user);
		Task AddUserAttribute(UserAttributeEntity entity);
		Task UpdateUser(UserEntity user);
		/// <summary>
		/// The caller passes an Action over the EntityEntry, so the caller's code works on the
		/// tracked entry for that user.
		/// </summary>
		Task PatchUser(UserEntity user, Action<EntityEntry<UserEntity>> patch);
		Task<PagingResult<UserEntity>> GetUserList(UserPagingRequest request);
		Task DeleteUser(UserEntity entity);
		/// <summary>
		/// Deletes by a list of integer ids rather than by entities.
		/// </summary>
		Task DeleteUserList(IList<int> list);

		Task<DepartmentEntity> GetUserDepartment(int uid);
		Task<IList<int>> GetUserPermissions(int uid);
		Task AddPermissionToUsers(IList<int> uids, IList<int> permissions, int creator);
		Task<SmallFileEntity> GetUserPhotoById(int id);
		Task UpdateUserPhoto(SmallFileEntity entity);
		Task UpdateUserEmail(EmailEntity entity);
		Task TryRemoveUserDepartmentPermission(UserEntity entity);
		
		Task<IList<UserTemplate>> GetUserTemplate(int uid, Expression<Func<TemplateEntity, bool>> predicate);
		Task<IList<UserTemplate>> GetUserQuickTemplate(int id);
		Task<IList<CategoryEntity>> GetUserTemplateCategorys(IList<int> list);

		Task<IList<WorkFlowEntity>> GetUserWorkFlow(int id, Expression<Func<TemplateEntity, bool>> predicate);
		/// <summary>
		/// Takes three separate predicates: one on tasks, one named for previous tasks, and one on
		/// workflow instances.
		/// </summary>
		Task<IList<WorkFlowEntity>> GetUserWorkFlowFromTask(int id, Expression<Func<WorkFlowTaskEntity, bool>> predicate, Expression<Func<WorkFlowTaskEntity, bool>> prevPredicate, Expression<Func<WorkFlowInstanceEntity, bool>> flowPredicate);
		Task<object> GetUserWorkFlowStaticsAsync(int id, Expression<Func<WorkFlowTaskEntity, bool>> predicate);
		Task<IList<CategoryEntity>> GetUserWorkFlowCategorys(IList<int> list);

		/// <summary>
		/// Returns a ValueTuple of two ints whose elements have no names in the signature, so they
		/// are read as Item1 and Item2.
		/// </summary>
		Task<ValueTuple<int, int>> CheckTemplateReportConflict(Expression<Func<DataSheetEntity, bool>> predicate, int reportId);
		/// <summary>
		/// Returns a Tuple of three bools; the signature does not name them, so callers rely on
		/// position.
		/// </summary>
		Task<Tuple<bool, bool, bool>> GetUserTemplateReportPermission(IList<TemplatePermissionEntity> permissions, int id, int fillUid, int fillOid);

		Task<IList<StrategyEntity>> GetUserStrategy(int id, Expression<Func<StrategyEntity, bool>> predicate);
		/// <summary>
		/// Takes List&lt;int&gt;, unlike the other category lookups that accept IList&lt;int&gt;,
		/// so an array cannot be passed here.
		/// </summary>
		Task<IList<CategoryEntity>> GetUserStrategyCategorys(List<int> list);

		Task<object> GetTargetPermissionAsync(int uid, int type, ICollection<string> list);
		Task<object> GetUserNotificationStaticsAsync(int id);

		/// <summary>
		/// Takes a DateTime in addition to the user id and returns a plain object.
		/// </summary>
		Task<object> GetUserWorkFlowMonthStaticsAsync(int id, DateTime date);
		Task<List<WorkFlowTaskStatics>> GetUserWorkFlowChartStaticsAsync(int id, Expression<Func<WorkFlowTaskEntity, bool>> predicate);

		Task RegisterUser(UserEntity user, LoginProviderEntity login);
	}
}
