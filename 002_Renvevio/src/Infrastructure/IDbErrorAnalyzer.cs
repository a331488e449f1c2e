/*
 * Parse turns a DbException into a status code and message, given a list of data sheets and a
 * localizer.
 */
using System.Collections.Generic;
using System.Data.Common;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Infrastructure
{
    public interface IDbErrorAnalyzer
    {
        (int statusCode, string message) Parse(IList<DataSheetEntity> entities, IStringLocalizer localizer, DbException exception);
    }
}
