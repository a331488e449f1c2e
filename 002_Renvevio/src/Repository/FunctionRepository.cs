/*
 * Reads function definitions without tracking. One method groups functions under their function
 * types; the other loads a single function with its parameters. GetFunctionLists queries functions
 * first, then fetches only the types those functions reference and attaches each type's functions
 * as Children.
 */
namespace Renvevio.Repository
{
    using Microsoft.EntityFrameworkCore;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using Renvevio.DomainModels;     
    using Renvevio.Interfaces;

    public class FunctionRepository : IFunctionRepository
    {
        private readonly IDbContextProvider _contextProvider;

        public FunctionRepository(IDbContextProvider contextProvider)
        {
            _contextProvider = contextProvider;
        }

        public async Task<IList<FunctionTypeEntity>> GetFunctionLists(Expression<System.Func<FunctionEntity, bool>> predicate)
        {
            var dbContext = _contextProvider.Context;
            var query = dbContext.Set<FunctionEntity>().AsNoTracking();
            // A null predicate loads every function.
            if (predicate != null)
            {
                query = query.Where(predicate);
            }
            query = query.Select(e => new FunctionEntity() { Id = e.Id, Owner = e.Owner, Seq = e.Seq, FunName = e.FunName, Note = e.Note });
            var funs = await query.ToListAsync();
            // The distinct owner ids drive the second query, so types with no matching function
            // are not returned. For example, functions owned by 2, 2 and 5 load only types 2 and
            // 5.
            var funsType = funs.Select(e => e.Owner).Distinct();
            var funTypes = await dbContext.Set<FunctionTypeEntity>().AsNoTracking().Where(e => funsType.Contains(e.Id)).ToListAsync();
            foreach(var entity in funTypes)
            {
                // Children is filled in memory from the already loaded list, ordered by Id.
                entity.Children = funs.Where(f => f.Owner == entity.Id).OrderBy(e => e.Id).ToList();
            }
            return funTypes;
        }

        public async Task<FunctionEntity> GetFunction(int id)
        {
            FunctionEntity fun = await _contextProvider.Context.Set<FunctionEntity>().AsQueryable().Where(e => e.Id == id).AsNoTracking().FirstOrDefaultAsync();
            // Parameters are queried even when the function is missing. They are attached only if
            // it exists; otherwise null is returned.
            var pragms = await _contextProvider.Context.Set<FunctionParamEntity>().AsQueryable().Where(e => e.Owner == id).AsNoTracking().ToListAsync();
            if (fun != null)
            {
                fun.Param = pragms;
            }
            return fun;
        }
    }
}
