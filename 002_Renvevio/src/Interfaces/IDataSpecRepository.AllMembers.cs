/*
 * Declares the repository contract for data-spec records, extending IRepositoryBase. Development
 * summaries and references come first, then serial-number specs, followed by combo, tree, list,
 * check and switch specs, each with paging, lookup, add, update and delete members. The combo,
 * tree, list and check kinds share one overload family: ParseEntityAsync,
 * ReverseUpdateEntityAsync, FormatEntityOutput, CompressEntityAsync, DecompressEntityAsync, an AST
 * command check and an AST output query. Callers choose the behaviour through the entity's static
 * type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;
using Zennemex.Renvevio.Sql.Ast;
using System.Linq.Expressions;

namespace Renvevio.Interfaces
{
    public interface IDataSpecRepository : IRepositoryBase
    {
        #region 开发

        /// <summary>
        /// Filters summaries with a caller-built expression, while id and type are passed
        /// separately; the result is column rows rather than summaries.
        /// </summary>
        Task<IList<TableColumnEntity>> GetDataSpecFieldAsync(Expression<Func<DataSpecSummaryEntity, bool>> predicate, int id, int type);

        /// <summary>
        /// Same inputs as GetDataSpecFieldAsync, but the result is source rows instead of column
        /// rows.
        /// </summary>
        Task<IList<TableSourceEntity>> GetDataSpecSourceAsync(Expression<Func<DataSpecSummaryEntity, bool>> predicate, int id, int type);

        //查询开发数据
        Task<PagingResult<DataSpecSummaryEntity>> GetDataSpecList(DataSpecPagingRequest dataSpecPagingRequest);

        /// <summary>
        /// Uses the same request type as GetDataSpecList, but pages DataSpecReference rows instead
        /// of summaries.
        /// </summary>
        Task<PagingResult<DataSpecReference>> GetDataSpecReferenceListAsync(DataSpecPagingRequest request);

        /// <summary>
        /// Takes a list of ids plus a DataSpecification value and yields a single reference, not a
        /// list.
        /// </summary>
        Task<DataSpecReference> CheckDataSpecReferenceAsync(IList<int> list, DataSpecification type);

        // **********System start **********// 
        #region 流水号
        
        Task<PagingResult<DataSpecSerialEntity>> GetDataSpecSerialList(DataSpecPagingRequest dataSpecPagingRequest);

        /// <summary>
        /// Looks up one serial spec by integer id, whereas QuerySerialAsync below takes an
        /// arbitrary predicate.
        /// </summary>
        Task<DataSpecSerialEntity> GetSerialEntityAsync(int id);

        Task<IList<DataSpecSerialEntity>> QuerySerialAsync(Expression<Func<DataSpecSerialEntity, bool>> predicate);

        Task PatchSerial(DataSpecSerialEntity entity);

        Task AddDataSpecSerial(DataSpecSerialEntity entity);

        Task DeleteSpecSerial(DataSpecSerialEntity entity);

        /// <summary>
        /// Bulk delete by id list, alongside the single-entity DeleteSpecSerial.
        /// </summary>
        Task DeleteSpecSerialList(IList<int> list);

        Task UpdateSerial(DataSpecSerialEntity entity);

        /// <summary>
        /// The only serial mutator that returns a value, an integer.
        /// </summary>
        Task<int> ResetSpecSerial(DataSpecSerialEntity entity);

        /// <summary>
        /// Returns the rule rows for the given serial entity.
        /// </summary>
        Task<IList<DataSpecSerialRuleEntity>> GetDataSpecSerialNode(DataSpecSerialEntity entity);

        //流水号生成
        Task<List<string>> GetSerialNumber(DataSpecSerialEntity entity, DataSpecSerialRequest request, object profile);
        /// <summary>
        /// Overload without the profile argument; it returns serial-set entities instead of plain
        /// strings. Because profile is typed object, a call that passes null as the third argument
        /// still binds to the three-parameter overload.
        /// </summary>
        Task<IList<DataSpecSerialSetEntity>> GetSerialNumber(DataSpecSerialEntity entity, DataSpecSerialRequest request);

        Task RemoveOtherSerialCycle(DataSpecSerialEntity entity);

        /// <summary>
        /// Writes the integer state to every serial-set row matched by the expression.
        /// </summary>
        Task UpdateSerialCodeStateAsync(Expression<Func<DataSpecSerialSetEntity, bool>> expression, int state);
        #endregion

        // **********System end **********// 

        
        // **********Combo start **********// 
        Task<string> ParseEntityAsync(DataSpecComboEntity entity);

        /// <summary>
        /// The translator is supplied per call rather than held by the repository, so each caller
        /// picks the reverse translation.
        /// </summary>
        Task ReverseUpdateEntityAsync(DataSpecComboEntity entity, IExpressionTreeReverseTranslator translator);

        void FormatEntityOutput(DataSpecComboEntity entity);

        Task CompressEntityAsync(DataSpecComboEntity entity);

        /// <summary>
        /// The int part argument selects what is decompressed, while CompressEntityAsync takes only
        /// the entity.
        /// </summary>
        Task DecompressEntityAsync(DataSpecComboEntity entity, int part);

        Task<string> CheckComboEntityAstCommandAsync(DataSpecComboEntity entity);

        Task<PagingResult<DataSpecComboEntity>> GetDataSpecComboList(DataSpecPagingRequest dataSpecPagingRequest);

        /// <summary>
        /// designMode defaults to true and related has no default, so callers must always state
        /// whether related data is wanted.
        /// </summary>
        Task<DataSpecComboEntity> GetComboEntityAsync(int id, bool related, bool designMode = true);

        Task AddComboEntityAsync(DataSpecComboEntity entity);

        Task DeleteComboEntityAsync(DataSpecComboEntity entity);

        Task DeleteComboListAsync(IList<int> list);

        Task UpdateCombo(DataSpecComboEntity entity);

        Task<IEnumerable<string>> GetComboEntityOutputAsync(DataSpecComboEntity entity);

        /// <summary>
        /// Pairs a DataTable with a string. The tree variant pairs it with an int, and the list
        /// variant returns object with an int.
        /// </summary>
        Task<Tuple<DataTable, string>> GetComboEntityAstOutputAsync(DataSpecComboEntity entity, DataSpecPagingRequest request);
        // **********Combo end **********//

        // **********Tree start **********// 
        Task<PagingResult<DataSpecTreeEntity>> GetTreeEntityPageListAsync(DataSpecPagingRequest request);

        /// <summary>
        /// The only AST command check in this interface that also takes a UserContext.
        /// </summary>
        Task<string> CheckTreeEntityAstCommandAsync(DataSpecTreeEntity entity, UserContext profile);

        Task<string> ParseEntityAsync(DataSpecTreeEntity entity);

        Task ReverseUpdateEntityAsync(DataSpecTreeEntity entity, IExpressionTreeReverseTranslator translator);

        void FormatEntityOutput(DataSpecTreeEntity entity);

        Task CompressEntityAsync(DataSpecTreeEntity entity);

        Task DecompressEntityAsync(DataSpecTreeEntity entity, int part);

        Task AddTreeEntityAsync(DataSpecTreeEntity entity);

        /// <summary>
        /// Accepts an ICollection of ids, where the other bulk deletes take an IList.
        /// </summary>
        Task DeleteTreeEntityListAsync(ICollection<int> list);

        /// <summary>
        /// tracking defaults to false, so a plain call passes false.
        /// </summary>
        Task<DataSpecTreeEntity> GetTreeEntityAsync(int id, bool tracking = false);

        Task DeleteTreeEntityAsync(DataSpecTreeEntity entity);

        Task UpdateTreeEntityAsync(DataSpecTreeEntity entity);

        /// <summary>
        /// Uses the same paging request type as the list queries, alongside the entity whose AST is
        /// evaluated.
        /// </summary>
        Task<Tuple<DataTable, int>> GetTreeEntityAstOutputAsync(DataSpecTreeEntity entity, DataSpecPagingRequest request);
        // **********Tree end **********//

        // **********List start **********// 
        Task<PagingResult<DataSpecListEntity>> GetListEntityPageListAsync(DataSpecPagingRequest dataSpecPagingRequest);

        /// <summary>
        /// Bulk delete for list specs. The single-entity add, delete and update below use generic
        /// names without "List".
        /// </summary>
        Task DeleteSpecList(IList<int> list);

        Task<DataSpecListEntity> GetListEntityAsync(int id, bool tracking = false);

        Task AddEntityAsync(DataSpecListEntity entity);

        Task DeleteEntityAsync(DataSpecListEntity entity);

        Task UpdateEntityAsync(DataSpecListEntity entity);

        /// <summary>
        /// Keyed by an integer id rather than an entity, unlike the other list-spec output members.
        /// </summary>
        Task<IList<DataSpecListFieldEntity>> GetFieldSpecOutput(int id);

        Task<string> CheckListEntityAstCommandAsync(DataSpecListEntity entity);

        Task<string> ParseEntityAsync(DataSpecListEntity entity);

        Task ReverseUpdateEntityAsync(DataSpecListEntity entity, IExpressionTreeReverseTranslator translator);

        void FormatEntityOutput(DataSpecListEntity entity);

        Task CompressEntityAsync(DataSpecListEntity entity);

        Task DecompressEntityAsync(DataSpecListEntity entity, int part);

        Task<Tuple<object, int>> GetListEntityAstOutputAsync(DataSpecListEntity entity, DataSpecPagingRequest request);

        /// <summary>
        /// Shares its inputs with GetListEntityAstOutputAsync but returns a DataTable only.
        /// </summary>
        Task<DataTable> GetListEntityAstClassificationAsync(DataSpecListEntity entity, DataSpecPagingRequest request);
        // **********List end **********//

        // **********Check start **********// 

        Task<PagingResult<DataSpecCheckEntity>> GetDataSpecCheckList(DataSpecPagingRequest request);

        Task AddCheckEntityAsync(DataSpecCheckEntity entity);

        Task DeleteCheckListAsync(IList<int> list);

        /// <summary>
        /// Same parameter shape as GetComboEntityAsync, including designMode defaulting to true.
        /// </summary>
        Task<DataSpecCheckEntity> GetCheckEntityAsync(int id, bool related, bool designMode = true);

        Task DeleteCheckEntityAsync(DataSpecCheckEntity entity);

        Task UpdateCheck(DataSpecCheckEntity entity);

        /// <summary>
        /// Returns untyped objects for the given check entity.
        /// </summary>
        Task<IEnumerable<object>> GetDataSpecCheckNodeData(DataSpecCheckEntity entity);

        Task<string> ParseEntityAsync(DataSpecCheckEntity entity);

        Task ReverseUpdateEntityAsync(DataSpecCheckEntity entity, IExpressionTreeReverseTranslator translator);

        void FormatEntityOutput(DataSpecCheckEntity entity);

        Task CompressEntityAsync(DataSpecCheckEntity entity);

        Task DecompressEntityAsync(DataSpecCheckEntity entity, int part);

        Task<string> CheckCheckEntityAstCommandAsync(DataSpecCheckEntity entity);

        Task<Tuple<DataTable, string>> GetCheckEntityAstOutputAsync(DataSpecCheckEntity entity, DataSpecPagingRequest request);
        // **********Check end **********//

        // **********Switch start **********// 
        Task<PagingResult<DataSpecSwitchEntity>> GetDataSpecSwitchListAsync(DataSpecPagingRequest request);

        /// <summary>
        /// Switch specs are fetched by predicate rather than id. This section has no parse,
        /// compress or AST members.
        /// </summary>
        Task<DataSpecSwitchEntity> GetSwitchEntityAsync(Expression<Func<DataSpecSwitchEntity, bool>> predicate);

        Task AddSwitchEntityAsync(DataSpecSwitchEntity entity);

        Task DeleteSwitchEntityAsync(DataSpecSwitchEntity entity);

        Task UpdateSwitchEntityAsync(DataSpecSwitchEntity entity);

        Task DeleteSwitchListAsync(IList<int> list);
        // **********Switch end **********//
        #endregion
    }
}
