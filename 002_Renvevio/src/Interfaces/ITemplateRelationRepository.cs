/*
 * Declares asynchronous operations for three related entity kinds: connects, hyperlinks and codes.
 * Each kind has get by id, add, delete, update, a sequence update and an id/state patch. Connect
 * and hyperlink entities also have form retrieval from a LinkFormRequest and a parse, reverse,
 * compress and decompress group. Connects add an expression check, and codes add field bindings
 * and an output lookup by record id.
 */
using re=System.Text.RegularExpressions;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
	public interface ITemplateRelationRepository : IRepositoryBase
	{
		/// <summary>
		/// Tracking defaults to false here and for links, but GetTemplateCodeAsync has no default,
		/// so every code lookup must state it.
		/// </summary>
		Task<TemplateConnectEntity> GetTemplateConnectAsync(int id, bool tracking = false);
		Task AddTemplateConnectAsync(TemplateConnectEntity entity);
		Task DeleteTemplateConnectAsync(TemplateConnectEntity entity);
		Task UpdateTemplateConnectAsync(TemplateConnectEntity entity);
		Task UpdateTemplateConnectSeqAsync(TemplateConnectEntity entity);
		Task PatchTemplateConnectAsync(int id, int state);
		Task<object> GetConnectFormAsync(TemplateConnectEntity entity, LinkFormRequest request);

		Task<TemplateHyperLinkEntity> GetTemplateLinkAsync(int id, bool tracking = false);
		Task AddTemplateLinkAsync(TemplateHyperLinkEntity entity);
		Task DeleteTemplateLinkAsync(TemplateHyperLinkEntity entity);
		Task UpdateTemplateLinkAsync(TemplateHyperLinkEntity entity);
		Task UpdateTemplateLinkSeqAsync(TemplateHyperLinkEntity entity);
		Task<object> GetLinkFormAsync(TemplateHyperLinkEntity entity, LinkFormRequest request);
		Task PatchTemplateLinkAsync(int id, int state);

		Task<TemplateCodeEntity> GetTemplateCodeAsync(int id, bool tracking);
		Task AddTemplateCodeAsync(TemplateCodeEntity entity);
		Task DeleteTemplateCodeAsync(TemplateCodeEntity entity);
		Task UpdateTemplateCodeAsync(TemplateCodeEntity entity);
		Task UpdateTemplateCodeSeqAsync(TemplateCodeEntity entity);
		Task PatchTemplateCodeAsync(int id, int state);
		/// <summary>
		/// A binding is added as a whole TemplateFieldCodeEntity but removed by its integer id
		/// alone.
		/// </summary>
		Task AddTemplateCodeBindingAsync(TemplateFieldCodeEntity entity);
		Task DeleteTemplateCodeBindingAsync(int bindId);
		/// <summary>
		/// Output is looked up for one record id and returned as a plain object, so the signature
		/// fixes no shape.
		/// </summary>
		Task<object> GetTemplateCodeOutputAsync(TemplateCodeEntity entity, int recordId);

		/// <summary>
		/// ParseEntityAsync, ReverseEntityAsync, CompressEntityAsync and DecompressEntityAsync are
		/// overloaded by entity type; the argument's static type picks the overload at compile
		/// time.
		/// </summary>
		Task<string> ParseEntityAsync(TemplateConnectEntity entity);
		Task ReverseEntityAsync(TemplateConnectEntity entity, IExpressionTreeReverseTranslator translator);
		Task<string> CheckExpressionAsync(TemplateConnectEntity entity);
		Task CompressEntityAsync(TemplateConnectEntity entity);
		Task DecompressEntityAsync(TemplateConnectEntity entity, int filter);

		Task<string> ParseEntityAsync(TemplateHyperLinkEntity entity);
		Task ReverseEntityAsync(TemplateHyperLinkEntity entity, IExpressionTreeReverseTranslator translator);
		Task CompressEntityAsync(TemplateHyperLinkEntity entity);
		Task DecompressEntityAsync(TemplateHyperLinkEntity entity, int filter);
	}
}
