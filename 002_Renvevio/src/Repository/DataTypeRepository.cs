/*
 * Reads the list of active data types through the context provider. It returns untracked copies
 * that carry only id, name, base type, length and scale, ordered by id.
 */
namespace Renvevio.Repository
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Logging;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using Renvevio.DomainModels;
    using Renvevio.Interfaces;

    public class DataTypeRepository : IDataTypeRepository
    {
        private readonly IDbContextProvider _contextProvider;

        public DataTypeRepository(IDbContextProvider contextProvider)
        {
            _contextProvider = contextProvider;
        }

        public async Task<IList<DataTypeEntity>> GetDataTypeList()
        {
            // Rows whose State is false are filtered out, and AsNoTracking keeps the projected
            // entities out of the change tracker.
            return await _contextProvider.Context.Set<DataTypeEntity>().AsQueryable().Where(d => d.State).OrderBy(d => d.Id)
                .Select(d => new DataTypeEntity() { Id = d.Id, Name = d.Name, BaseType = d.BaseType, Length = d.Length, Scale = d.Scale })
                .AsNoTracking().ToListAsync();
        }
    }
}
