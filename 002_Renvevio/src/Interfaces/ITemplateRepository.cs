/*
 * Declares the main template contract. It covers data sheets and fields, categories and their
 * hierarchy, template files and Excel bytes, and attribute and mobile attribute settings. It also
 * covers creation, copying, table definition changes, formulas, references, deletion and
 * permission validation. Per-user lookups exist for connects, links, codes, labels, actions,
 * classifications, emails and controls. Most lookups take an expression predicate, so the caller
 * chooses the filter. Creation and field updates take an ITemplateBuilder supplied by the caller.
 */
using re=System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Renvevio.DomainModels;
using Renvevio.Resources;
using Renvevio.Request;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;




namespace Renvevio.Interfaces
{
	public interface ITemplateRepository : IRepositoryBase
	{
		/// <summary>
		/// GetTemplateSheets is overloaded: an int template id yields a plain list, while a
		/// SheetPagingRequest yields a PagingResult.
		/// </summary>
		Task<IList<DataSheetEntity>> GetTemplateSheets(int templateId);
		Task<PagingResult<DataSheetEntity>> GetTemplateSheets(SheetPagingRequest request);
		Task<bool> CheckReportConflict(DataSheetEntity dataSheet, int id);
		/// <summary>
		/// mode defaults to 0, so callers that omit it pass 0.
		/// </summary>
		Task<IList<DataFieldEntity>> GetSheetFields(int tableId, int mode = 0);

		/// <summary>
		/// The predicate is optional and defaults to null.
		/// </summary>
		Task<IList<CategoryEntity>> GetTemplateCategoryAsync(Expression<Func<CategoryEntity, bool>> predicate = null);
		Task<PagingResult<TemplateEntity>> GetTemplateList(TemplatePagingRequest request, Expression<Func<TemplateEntity, bool>> filter);

		Task<CategoryEntity> GetTemplateCategoryById(int id);
		Task AddTemplateCategory(CategoryEntity entity);
		Task UpdateTemplateCategory(CategoryEntity entity);
		Task DeleteCategory(CategoryEntity entity);
		Task UpdateCategoryHierarchy(CategoryEntity entity);
		Task UpdateCategoryStructure(CategoryEntity entity);
		Task<IList<int>> GetTemplateCategoryPath(int id);

		Task<TemplateFileEntity> GetTemplateFile(CacheRequest request);
		Task UpdateTemplateFile(int uid, TemplateFileEntity entity);
		Task<byte[]> GetExcelTemplate(int id);

		Task<IList<TemplateEntity>> GetTemplates();
		Task<TemplateEntity> GetTemplateById(int id);
		Task UpdateTemplateDataSheets(IList<DataSheetEntity> dataSheets);
		Task UpdateTemplateReference(IList<DataSheetEntity> dataSheets);
		/// <summary>
		/// The task result is an Exception rather than void, so a failure can be handed back as a
		/// value the caller has to check; the new sheets come first and the previous sheets second.
		/// </summary>
		Task<Exception> UpdateDataTableDefinition(IList<DataSheetEntity> dataSheets, IList<DataSheetEntity> oldSheetEntities);
		/// <summary>
		/// Takes the origin sheets first and the new sheets second, the reverse of
		/// UpdateDataTableDefinition, so the two lists are easy to swap by mistake.
		/// </summary>
		Task UpdateTableFieldName(IList<DataSheetEntity> originEntities, IList<DataSheetEntity> dataSheets);

		/// <summary>
		/// The caller supplies the mapping from TemplateEntity to TemplateAttributeResource as a
		/// Func, so the projection is chosen per call.
		/// </summary>
		Task<TemplateAttributeResource> GetTemplateAttribute(int id, Func<TemplateEntity, TemplateAttributeResource> func);
		/// <summary>
		/// fieldVisibility is typed IReadOnlyDictionary&lt;int, bool&gt;, which offers no mutation
		/// methods through that type.
		/// </summary>
		Task UpdateTemplateAttribute(TemplateEntity entity, IReadOnlyDictionary<int, bool> fieldVisibility);
		Task UpdateTemplateMutablesAsync(int id, IList<MutableNameEntity> entities);
		Task<TemplateEntity> GetTemplateMobileAttribute(int id);
		Task UpdateTemplateMobileAttribute(TemplateEntity entity);

		Task<DataSheetEntity> GetTemplateSheetsById(int id);
		Task<DataFieldEntity> GetTemplateFieldsById(int id);

		Task AddTemplate(TemplateEntity entity, ITemplateBuilder builder);
		/// <summary>
		/// Besides the source id and the builder, copying takes a creator id and returns a
		/// TemplateEntity.
		/// </summary>
		Task<TemplateEntity> CopyTemplate(int id, int creator, ITemplateBuilder builder);
		Task<int> UpdateTemplateTable(DataSheetEntity entity);
		Task UpdateSheetFields(DataSheetEntity entity, ITemplateBuilder builder);
		/// <summary>
		/// This check and CheckFieldType and CheckTemplateReference report through a string result
		/// rather than a bool.
		/// </summary>
		Task<string> CheckDataTableConstraint(IList<DataSheetEntity> entity);
		Task<IList<DataSheetEntity>> GetOriginalTemplateSheets(int templateId);
		Task<string> CheckFieldType(DataSheetEntity sheet, DataFieldEntity field, FieldTypeRequest request);
		
		Task<IList<WriteFormulaEntity>> GetWriteFormulaList(Expression<Func<WriteFormulaEntity, bool>> predicate);
		Task<IList<TemplateActionEntity>> GetTemplatesActionAsync(Expression<Func<TemplateActionEntity, bool>> predicate);
		Task<IList<DataSpecSummaryEntity>> GetFieldSpecList();
		Task<IList<DataSpecListFieldEntity>> GetFieldSpecOutput(int listid);
		Task<IList<DataFieldEntity>> GetTemplateFields(int id);
		Task<IList<QueryFormulaEntity>> GetQueryFormulaList(int id);

		Task UpdateTemplateName(TemplateEntity entity);
		Task UpdateTemplateHierarchy(TemplateEntity entity);
		Task<string> CheckTemplateReference(TemplateEntity entity);
		Task DeleteTemplate(TemplateEntity entity);
		Task SoftDeleteTemplate(TemplateEntity entity);
		/// <summary>
		/// recordId defaults to 0 when omitted; the result is an int, not a bool.
		/// </summary>
		Task<int> ValidatePermission(int uid, int operation, int templateId, int recordId = 0);
		Task<JObject> GetTemplateBindingSpecAsync(IList<DataSheetEntity> entities, UserContext profile);


		Task<IList<TemplateQueryFormula>> GetQueryFormulas(QueryFormulaRequest request);
		/// <summary>
		/// The argument is dynamic, so member access on it is resolved at run time and the compiler
		/// checks nothing about it.
		/// </summary>
		Task GetCurrentProfile(dynamic profile);
		Task<TemplateEntity> GetTemplateByFieldId(int id);

		Task<PagingResult<ControlEntity>> GetControlList(ControlPagingRequest request, Expression<Func<ControlEntity, bool>> predicate);
		Task<PagingResult<StoredProcedureEntity>> GetStoredProcedureList(StoredProcedurePagingRequest request);

		Task<CommandEntity> GetTemplateLockFilter(int id);
		Task AddTemplateLockFilter(CommandEntity entity);
		/// <summary>
		/// GetTemplateClassificationAsync is overloaded: this form takes only a predicate and
		/// returns one entity, while the uid form further down returns a list.
		/// </summary>
		Task<ClassificationEntity> GetTemplateClassificationAsync(Expression<Func<ClassificationEntity, bool>> predicate);
		Task AddTemplateClassificationAsync(ClassificationEntity entity);
		Task UpdateTemplateClassificationAsync(ClassificationEntity entity);
		Task DeleteClassificationAsync(ClassificationEntity entity);
		Task UpdateClassificationSeqAsync(ClassificationEntity entity);
		Task PatchClassificationAsync(int id, int state);
		
		/// <summary>
		/// Returns Task&lt;dynamic&gt;, so the signature does not fix the shape of the result.
		/// </summary>
		Task<dynamic> GetFormAttributeAsync(int templateId, int id);
		Task<int> DeleteTemplateFormDataAsync(IList<DataSheetEntity> template);
		Task<IList<TemplateStyleActionEntity>> GetTemplateFormatAsync(int uid, Expression<Func<TemplateStyleActionEntity, bool>> predicate);

		/// <summary>
		/// The per-user lookups from here on pair a uid with an expression predicate and return
		/// lists.
		/// </summary>
		Task<IList<TemplateConnectEntity>> GetTemplateConnectAsync(int uid, Expression<Func<TemplateConnectEntity, bool>> predicate);
		Task<IList<TemplateHyperLinkEntity>> GetTemplateLinkAsync(int uid, Expression<Func<TemplateHyperLinkEntity, bool>> predicate);
		Task<IList<TemplateCodeEntity>> GetTemplateCodeAsync(int uid, Expression<Func<TemplateCodeEntity, bool>> predicate);
		
		Task<IList<TemplateLabelEntity>> GetTemplateLabelAsync(int uid, Expression<Func<TemplateLabelEntity, bool>> expression);
		Task<IList<TemplateActionEntity>> GetTemplateActionAsync(int uid, Expression<Func<TemplateActionEntity, bool>> predicate);
		Task<IList<ClassificationEntity>> GetTemplateClassificationAsync(int uid, Expression<Func<ClassificationEntity, bool>> predicate);

		Task DeleteTemplateFormLockAsync(int id);
		/// <summary>
		/// Keys are ints and values are dynamic.
		/// </summary>
		Task<Dictionary<int, dynamic>> GetTemplateBindingExcelFormulaAsync(IList<DataSheetEntity> dataSheets, UserContext profile);
		Task<IList<TemplateStyleActionEntity>> GetFormatFormulaList(int id);

		Task<IList<InformationEntity>> GetInformationList(Expression<Func<InformationEntity, bool>> predicate);
		Task<IList<TemplateEmailEntity>> GetTemplateEmailAsync(int uid, Expression<Func<TemplateEmailEntity, bool>> predicate);
		Task<IList<ControlEntity>> GetTemplateControlAsync(int uid, Expression<Func<ControlEntity, bool>> predicate);
	}
}
