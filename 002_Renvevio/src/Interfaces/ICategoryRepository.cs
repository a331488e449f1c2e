/*
 * Declares category persistence over IRepositoryBase: adding categories, and updating a category's
 * position with or without an explicit parent. It also lists categories by predicate and returns
 * paged lists of templates, workflows and roles driven by a CategoryRequest.
 */
using Renvevio.DomainModels;
using Renvevio.Request;

using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq.Expressions;

namespace Renvevio.Interfaces
{

    public interface ICategoryRepository : IRepositoryBase
    {

        Task AddCategoryAsync(CategoryEntity entity);

        Task UpdateCategoryPositionAsync(CategoryEntity entity);

        Task UpdateCategoryPositionAsync(CategoryEntity entity, CategoryEntity parent);

        /// <summary>
        /// Only the template list takes an extra expression filter on top of the request.
        /// </summary>
        Task<PagingResult<TemplateEntity>> GetTemplateList(CategoryRequest request, Expression<System.Func<TemplateEntity, bool>> filter);

        Task<PagingResult<WorkFlowEntity>> GetWorkFlowList(CategoryRequest request);

        Task<PagingResult<RoleEntity>> GetRoleList(CategoryRequest request);

        Task<IList<CategoryEntity>> GetCategoryListAsync(Expression<System.Func<CategoryEntity, bool>> predicate);

    }
}
