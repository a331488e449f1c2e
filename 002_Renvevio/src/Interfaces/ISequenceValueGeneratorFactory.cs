/*
 * Creates int value generators for an entity type or a GeneratorIdentity, with a block size that
 * defaults to 1 and an optional logger. Its dependencies expose the generator mapping source,
 * marking failed sequences under a key with their exception, and fetching the next sequence value
 * through an EF Core relational connection and DbContext.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{

    public interface ISequenceValueGeneratorFactory
    {
        ISequenceValueGeneratorFactoryDependencies Dependencies { get; }
        IValueGenerator<int> Create<T>(int blockSize = 1, ILogger logger = null);
        IValueGenerator<int> Create(GeneratorIdentity identity, int blockSize = 1, ILogger logger = null);

        Task TryResolveError(System.Exception exception);
    }

    public interface ISequenceValueGeneratorFactoryDependencies
    {
        IEntityValueGeneratorMappingSource GeneratorMappingSource { get; }
        void MarkErrorSequence(string key, IReadOnlyCollection<int> sequences, System.Exception exception);
        /// <summary>
        /// The block argument travels with the sequence number, type and key, so one call covers a
        /// block of values.
        /// </summary>
        Task<int> NextSequenceValue(int sequence, int block, System.Type type, string key, IRelationalConnection connection, DbContext dbContext);
    }


}
