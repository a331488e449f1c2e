/*
 * A predicate over FunctionEntity yields a list of FunctionTypeEntity, and a single FunctionEntity
 * is fetched by id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using System.Linq.Expressions;

namespace Renvevio.Interfaces
{
    public interface IFunctionRepository
    {
        Task<IList<FunctionTypeEntity>> GetFunctionLists(Expression<Func<FunctionEntity, bool>> predicate);

        Task<FunctionEntity> GetFunction(int id);
    }
}
