/*
 * A raw SQL command that can hold DbParameter objects as outputs. AddOutputParameter replaces any
 * set added earlier, and ReadOutput returns the first parameter's Value, or null when none were
 * added.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.EntityFrameworkCore.Storage;

namespace Renvevio.DomainModels
{
    public class RawSqlCommandBase : RawSqlCommand
    {
        private DbParameter[] _parameter;
        public RawSqlCommandBase(IRelationalCommand relationalCommand,
            IReadOnlyDictionary<string, object> parameterValues) : base(relationalCommand, parameterValues)
        {

        }

        public void AddOutputParameter(params DbParameter[] paramters)
        {
            _parameter = paramters;
        }

        public object ReadOutput()
        {
            return _parameter?.FirstOrDefault()?.Value;
        }
    }
}
