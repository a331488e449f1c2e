/*
 * Deletes tree data specifications by id: for each query it passes RemoveRange entities that carry
 * only the Id, first for the Tree-type summaries, then for the relation, source and field rows
 * owned by those ids, and last for the tree rows themselves, then logs the ids.
 */
namespace Renvevio.Repository
{
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using Renvevio.DomainModels;
    using Renvevio.Interfaces;

    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        public async Task BatchDelete(ICollection<int> list)
        {
            // Matching both SpecId and Type keeps summaries of other specification types that
            // share an id.
            RemoveRange(CurrentContext.Set<DataSpecSummaryEntity>().Where(e => list.Contains(e.SpecId) && e.Type == (int)DataSpecification.Tree)
                .Select(e => new DataSpecSummaryEntity() { Id = e.Id }));
            RemoveRange(CurrentContext.Set<DataSpecTreeRelationEntity>().Where(e => list.Contains(e.Owner))
                .Select(e => new DataSpecTreeRelationEntity() { Id = e.Id }));
            RemoveRange(CurrentContext.Set<DataSpecTreeSourceEntity>().Where(e => list.Contains(e.Owner))
                .Select(e => new DataSpecTreeSourceEntity() { Id = e.Id }));
            RemoveRange(CurrentContext.Set<DataSpecTreeFieldEntity>().Where(e => list.Contains(e.Owner))
                .Select(e => new DataSpecTreeFieldEntity() { Id = e.Id }));
            RemoveRange(CurrentContext.Set<DataSpecTreeEntity>().Where(e => list.Contains(e.Id))
                .Select(e => new DataSpecTreeEntity() { Id = e.Id }));
            // For list {3,7} this logs a count of 2 and "identity = 3,7".
            _logger.LogInformation($"remove {list.Count()} entity {typeof(DataSpecTreeEntity)} ,identity =  {string.Join(",", list)}");
            // Awaiting a completed task gives the async method an await, so it runs synchronously.
            await Task.CompletedTask;
        }
    }
}
