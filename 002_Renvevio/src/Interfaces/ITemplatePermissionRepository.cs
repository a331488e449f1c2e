/*
 * Declares reading and writing template permission entities. The read takes two expression trees,
 * one filtering user permissions and one filtering template permissions. Delete likewise pairs a
 * template permission predicate with a permission predicate. Both duplicate methods take one
 * source id and an enumerable of target ids.
 */
using re=System.Text.RegularExpressions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
	public interface ITemplatePermissionRepository : IRepositoryBase
	{
		Task<IList<TemplatePermissionEntity>> GetTemplatePermissionAsync(Expression<Func<UserPermissionEntity, bool>> expression, Expression<Func<TemplatePermissionEntity, bool>> predicate);
		Task UpdateTemplatePermissionAsync(IList<TemplatePermissionEntity> list);
		Task DuplicatePermissionAsync(int from, IEnumerable<int> to);
		Task DuplicateTemplatePermissionAsync(int from, IEnumerable<int> to);
		Task DeleteTemplatePermissionAsync(Expression<Func<TemplatePermissionEntity, bool>> predicate, Expression<Func<PermissionEntity, bool>> permission);
		Task UpdateComposePermissionAsync(IList<TemplatePermissionEntity> list);
		Task<IList<TemplatePermissionEntity>> GetComposePermissionAsync(Expression<Func<TemplatePermissionEntity, bool>> predicate);

		/// <summary>
		/// Paged listing returns a PagingResult driven by a TemplatePermissionPagingRequest.
		/// </summary>
		Task<PagingResult<TemplatePermissionEntity>> GetPermissionTemplateListAsync(TemplatePermissionPagingRequest request);
	}


}
