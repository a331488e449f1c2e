/*
 * Builds an EF Core RawSqlCommand from a model, a RawCommand identifier and any number of
 * parameter objects.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
    public interface IRawSqlCommandHelper
    {
        RawSqlCommand CreateCommand(IModel model, RawCommand commandId, params object[] parameter);
    }
   
}
