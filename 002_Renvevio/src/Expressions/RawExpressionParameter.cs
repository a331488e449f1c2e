/*
 * Holds a command parameter whose name, database type and value are fixed at construction. The
 * dictionary overload of AddDbParameter ignores the supplied values and builds an input
 * DbParameter from the stored fields. It then passes that parameter to the object overload, which
 * adds it to the command's parameter collection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Utilities;

namespace Renvevio.Expressions
{
    /// <summary>
    /// Represents a parameter with a fixed database type and value
    /// </summary>
    public class RawExpressionParameter : IRelationalParameter
    {
        private readonly DbType _dbType;
        private readonly object _value;

        public RawExpressionParameter(string name, DbType dbType, object value)
        {
            InvariantName = name;
         
            _dbType = dbType;
            _value = value;
        }

        public virtual string InvariantName { get; }

        public void AddDbParameter(DbCommand command, IReadOnlyDictionary<string, object> parameterValues)
        {
            var dbParameter = command.CreateParameter();
            dbParameter.ParameterName = InvariantName;
            dbParameter.Direction = ParameterDirection.Input;
            dbParameter.DbType = _dbType;
            // A null value is sent to the database as DBNull.Value.
            dbParameter.Value = _value ?? DBNull.Value;

            AddDbParameter(command,dbParameter);
        }

        /// <summary>
        /// Adds whatever object it is given straight to the command's parameter collection.
        /// </summary>
        public void AddDbParameter(DbCommand command, object value)
        {
            command.Parameters.Add(value);
        }
    }
}
