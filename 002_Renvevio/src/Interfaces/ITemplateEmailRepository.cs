/*
 * Declares the asynchronous contract for email template entities. It covers loading one entity by
 * predicate, adding and updating it, and changing its state and sequence. It also covers
 * compressing, decompressing, parsing and checking the entity, and reverse-updating it through an
 * IExpressionTreeReverseTranslator. The output methods take a paging request and a UserContext,
 * and return either a DataTable or a list of users.
 */
using re=System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Renvevio.DomainModels;
using Renvevio.Request;

using Newtonsoft.Json.Linq;

namespace Renvevio.Interfaces
{

	public interface ITemplateEmailRepository : IRepositoryBase
	{
		/// <summary>
		/// The predicate is an expression tree rather than a delegate, so an implementation can
		/// translate it into a query; tracking is required here, with no default.
		/// </summary>
		Task<TemplateEmailEntity> GetEmailAsync(Expression<Func<TemplateEmailEntity, bool>> predicate, bool tracking);
		Task AddEmailAsync(TemplateEmailEntity entity);
		Task UpdateEmailAsync(TemplateEmailEntity entity);
		Task PatchTemplateEmailAsync(int id, int state);
		Task UpdateTemplateEmailSeqAsync(TemplateEmailEntity entity);
        Task DecompressEntityAsync(TemplateEmailEntity entity, int part);
        Task ReverseUpdateEntityAsync(TemplateEmailEntity entity, IExpressionTreeReverseTranslator translator);
        
        
        Task<string> ParseEntityAsync(TemplateEmailEntity entity);
        Task<string> CheckEmailEntityAstCommandAsync(TemplateEmailEntity entity, UserContext profile);
        Task CompressEntityAsync(TemplateEmailEntity entity);
        Task<DataTable> GetEmailEntityAstOutputAsync(TemplateEmailEntity entity, EmailPagingRequest request, UserContext profile, JObject data);
        Task<List<UserEntity>> GetEmailEntityWorkFlowAddressAsync(TemplateEmailEntity entity, EmailPagingRequest request, UserContext profile);

	}
}
