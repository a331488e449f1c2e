/*
 * Declares the contract for style action entities. It covers parsing to a string, reversing
 * through an IExpressionTreeReverseTranslator, and compressing and decompressing. It also covers
 * add, update, a state patch and a sequence update.
 */
using re=System.Text.RegularExpressions;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
	public interface ITemplateStyleRepository : IRepositoryBase
	{
		Task<string> ParseEntityAsync(TemplateStyleActionEntity entity);
		Task ReverseEntityAsync(TemplateStyleActionEntity entity, IExpressionTreeReverseTranslator translator);
		/// <summary>
		/// FormatEntityOutput is the only synchronous member here and returns nothing.
		/// </summary>
		void FormatEntityOutput(TemplateStyleActionEntity entity);
		Task CompressEntityAsync(TemplateStyleActionEntity entity);
		/// <summary>
		/// slave defaults to 2 when the caller omits it.
		/// </summary>
		Task DecompressEntityAsync(TemplateStyleActionEntity entity, int slave = 2);
		Task AddStyleActionAsync(TemplateStyleActionEntity entity);
		Task UpdateStyleActionAsync(TemplateStyleActionEntity entity);
		Task PatchStyleActionAsync(int id, int state);
		Task UpdateStyleActionSeqAsync(TemplateStyleActionEntity entity);
	}
}
