/*
 * Plugin that turns the @rid variable into a command parameter named RID and returns its
 * placeholder text. Accept takes every variable reference, but Translate returns null for any
 * other name, so the caller falls back to its default output.
 */
using System;
using System.Data;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    public class ExpressionVariableTranslator : IExpressionFragmentTranslator
    {
        private readonly int? _parameter;

        public ExpressionVariableTranslator(int? value = null)
        {
            _parameter = value;
        }

        public bool Accept(SqlFragment fragment, ExpressionContext context)
        {
            return fragment is VariableReference;
        }

        public string Translate(SqlFragment fragment, ExpressionContext context)
        {
            string parameter = null;

            if (fragment is VariableReference variable && variable.Name.Equals("@rid", StringComparison.OrdinalIgnoreCase))
            {
                var parameterName = "RID";
                // A value given to the constructor is bound as a fixed Int32. Without one, the
                // parameter is registered from the variable node as a Variants parameter.
                if (_parameter.HasValue)
                {
                    context.RelationalCommandBuilder.AddRawParameter(parameterName, DbType.Int32, _parameter.Value);
                }
                else
                {
                    context.RelationalCommandBuilder.AddParameter(parameterName, ParameterType.Variants, variable, null, null);
                }

                parameter = context.RuntimeSqlGenerationHelper.GenerateParameterName(parameterName);
            }

            return parameter;
        }
    }
}
