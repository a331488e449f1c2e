using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.SqlServer.ValueGeneration
{
    /// <summary>
    /// One per context: hands out id generators that reserve blocks of the sequence table through
    /// the shared dependencies, and after a failed save flags the sequences it handed out, so their
    /// next block is reseeded from the data.
    /// </summary>
    class SequenceValueGeneratorFactory : ISequenceValueGeneratorFactory
    {
        private readonly ICurrentDbContext _currentDbContext;
        private readonly IRelationalConnection _connection;
        private readonly HashSet<int> _sequences = new HashSet<int>();

        public SequenceValueGeneratorFactory(
            ISequenceValueGeneratorFactoryDependencies dependencies,
            ICurrentDbContext currentDbContext,
            IRelationalConnection connection)
        {
            Dependencies = dependencies;
            _currentDbContext = currentDbContext;
            _connection = connection;
        }

        public ISequenceValueGeneratorFactoryDependencies Dependencies { get; }

        public IValueGenerator<int> Create<T>(int blockSize = 1, ILogger logger = null)
        {
            return Create(Dependencies.GeneratorMappingSource.FindMapping(typeof(T)), typeof(T), blockSize, logger);
        }

        public IValueGenerator<int> Create(GeneratorIdentity identity, int blockSize = 1, ILogger logger = null)
        {
            return Create((int)identity, null, blockSize, logger);
        }

        public Task TryResolveError(Exception exception)
        {
            int[] sequences;
            lock (_sequences)
            {
                sequences = new int[_sequences.Count];
                _sequences.CopyTo(sequences);
            }

            Dependencies.MarkErrorSequence(Key, sequences, exception);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The database the sequences belong to; the dependencies are shared by every solution.
        /// </summary>
        private string Key => _connection.DbConnection.DataSource + "/" + _connection.DbConnection.Database;

        private IValueGenerator<int> Create(int sequence, Type type, int blockSize, ILogger logger)
        {
            lock (_sequences)
            {
                _sequences.Add(sequence);
            }

            return new SequenceValueGenerator(this, sequence, type, Math.Max(1, blockSize), logger);
        }

        /// <summary>
        /// Returns the values of the reserved block one by one and reserves the next block when it
        /// is used up.
        /// </summary>
        private sealed class SequenceValueGenerator : IValueGenerator<int>
        {
            private readonly SequenceValueGeneratorFactory _factory;
            private readonly int _sequence;
            private readonly Type _type;
            private readonly int _blockSize;
            private readonly ILogger _logger;
            private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
            private int _next;
            private int _last = -1;

            public SequenceValueGenerator(SequenceValueGeneratorFactory factory, int sequence, Type type, int blockSize, ILogger logger)
            {
                _factory = factory;
                _sequence = sequence;
                _type = type;
                _blockSize = blockSize;
                _logger = logger;
            }

            public int Next() => NextAsync().GetAwaiter().GetResult();

            public async Task<int> NextAsync()
            {
                await _lock.WaitAsync();
                try
                {
                    if (_next > _last)
                    {
                        // NextSequenceValue returns the upper end of the reserved block.
                        _last = await _factory.Dependencies.NextSequenceValue(_sequence, _blockSize, _type,
                            _factory.Key, _factory._connection, _factory._currentDbContext.Context);
                        _next = _last - _blockSize + 1;
                        _logger?.LogDebug("Sequence {Sequence} reserved {First} to {Last}", _sequence, _next, _last);
                    }

                    return _next++;
                }
                finally
                {
                    _lock.Release();
                }
            }
        }
    }
}
