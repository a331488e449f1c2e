/*
 * Declares reading a mobile template entity by id and type and writing it back. Tracking defaults
 * to false, so a caller must pass true explicitly to ask for tracking.
 */
using re=System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Renvevio.DomainModels;
using Renvevio.Resources;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
	public interface ITemplateMobileRepository : IRepositoryBase
	{
		Task<TemplateMobileEntity> GetTemplateMobileAsync(int id, int type, bool tracking = false);
		Task UpdateTemplateMobileAsync(TemplateMobileEntity entity);
	}

}
