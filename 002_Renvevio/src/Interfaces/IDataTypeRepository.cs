/*
 * Defines one asynchronous query returning DataTypeEntity records, taking no filter arguments.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IDataTypeRepository
    {
        Task<IList<DataTypeEntity>> GetDataTypeList();
    }

}
