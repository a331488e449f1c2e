/*
 * Supplies runtime values for query parameters that stand for system variables. It accepts only
 * dynamic expression parameters whose node is a system variable and whose type is System. For
 * those, it either adds a DateTime input parameter to a database command or returns the name, type
 * and value as a tuple. Only current date and current date-time produce a value.
 */
using Zennemex.Renvevio.Sql.Ast;
using System;
using System.Data;
using System.Data.Common;
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore.Storage;

namespace Renvevio.Expressions
{
    public class SystemValueSource : IParameterValueSource
    {
        public SystemValueSource() { }

        public int Priority => 1;
        
        public bool Accept(IRelationalParameter parameter)
        {
            return parameter is DynamicExpressionParameter dep && dep.AstNode is SystemVariable && dep.Type == DomainModels.ParameterType.System;
        }

        public bool AddDbParameter(DbCommand command, IRelationalParameter parameter)
        {
            var astNode = (parameter as DynamicExpressionParameter).AstNode as SystemVariable;
            var added = false;

            if (astNode.Id == SystemVariableType.CurrentDate || astNode.Id == SystemVariableType.CurrentDateTime)
            {
                var param = command.CreateParameter();
                param.ParameterName = parameter.InvariantName;
                param.Direction = ParameterDirection.Input;
                param.DbType = DbType.DateTime;
                // Today gives midnight of the local date, while Now gives the local date and time
                // at the moment of this call.
                param.Value = astNode.Id == SystemVariableType.CurrentDate ? DateTime.Today : DateTime.Now;
                command.Parameters.Add(param);
                added = true;
            }

            return added;
        }

        public (string Name, Type Type, object Value) GetDbParameter(IRelationalParameter parameter)
        {
            var astNode = (parameter as DynamicExpressionParameter).AstNode as SystemVariable;
            if (astNode.Id == SystemVariableType.CurrentDate || astNode.Id == SystemVariableType.CurrentDateTime)
            {
                var val = astNode.Id == SystemVariableType.CurrentDate ? DateTime.Today : DateTime.Now;
                return (parameter.InvariantName, typeof(System.DateTime), (object)val);
            }
                
            // Other system variables give an all-null tuple, just as AddDbParameter returns false
            // for them.
            return (null, null, null);
        }
    }
}
