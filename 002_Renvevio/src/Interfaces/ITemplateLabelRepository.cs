/*
 * Declares asynchronous add, update and delete for label entities, plus a state change that takes
 * only an integer id and an integer state, without an entity.
 */
using re=System.Text.RegularExpressions;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Renvevio.DomainModels;

using Renvevio.Request;

namespace Renvevio.Interfaces
{
	public interface ITemplateLabelRepository : IRepositoryBase
	{
		Task AddLabelAsync(TemplateLabelEntity entity);
		Task UpdateLabelAsync(TemplateLabelEntity entity);
		Task DeleteLabelAsync(TemplateLabelEntity entity);
		Task PatchTemplateLabelAsync(int id, int state);
	}
}
