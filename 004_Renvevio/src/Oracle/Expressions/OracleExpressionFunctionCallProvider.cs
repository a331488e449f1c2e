/*
 * Translates date-difference and date-part functions from the query expression model into SQL
 * function calls for Oracle. GetExpression maps each supported SqlExpFunction value to one of two
 * private builders that use the inherited SqlExpressionFactory, and passes every other value on to
 * the base provider. Both builders type their result as int.
 */
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Expressions;

namespace Renvevio.Oracle.Expressions
{
    public class OracleExpressionFunctionCallProvider : ExpressionFunctionCallProvider
    {
        public OracleExpressionFunctionCallProvider(ISqlExpressionFactory sqlExpressionFactory) : base(sqlExpressionFactory)
        {
        }

        public override SqlFunctionExpression GetExpression(SqlExpFunction function, IReadOnlyList<SqlExpression> arguments)
        {
            // Stays null when no case below matches. That null is what sends the call to the base
            // implementation at the end.
            SqlFunctionExpression result = default;

            switch (function)
            {
                // Each case checks the argument list with Check.NotEmpty before passing it on.
                // Only the unit literal, and the format for the diff cases, differ between cases.
                case SqlExpFunction.DateYearDiff:
                    result = CreateDateDiffFunction("'YEAR'", "'yyyy-MM-dd'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateMonthDiff:
                    result = CreateDateDiffFunction("'MONTH'", "'yyyy-MM-dd'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDayDiff:
                    result = CreateDateDiffFunction("'DAY'", "'yyyy-MM-dd'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateHourDiff:
                    result = CreateDateDiffFunction("'HOUR'", "'yyyy-MM-dd HH24:mi:ss'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateMinuteDiff:
                    result = CreateDateDiffFunction("'MINUTE'", "'yyyy-MM-dd HH24:mi:ss'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateSecDiff:
                    result = CreateDateDiffFunction("'SECOND'", "'yyyy-MM-dd HH24:mi:ss'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DatePartYear:
                    result = CreateDatePartFunction("YEAR", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DatePartMonth:
                    result = CreateDatePartFunction("MONTH", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DatePartDayOfYear:
                    result = CreateDatePartFunction("DAYOFYEAR", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DatePartDay:
                    result = CreateDatePartFunction("DAY", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DatePartHour:
                    result = CreateDatePartFunction("HOUR", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DatePartMinute:
                    result = CreateDatePartFunction("MINUTE", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DatePartSecond:
                    result = CreateDatePartFunction("SECOND", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
            }

            // Functions not handled above, and any case whose builder returned null, fall back to
            // the shared translation in the base class.
            return result ?? base.GetExpression(function, arguments);
        }

        /// <summary>
        /// The SQL function name is the part keyword itself. For example, DatePartMonth with
        /// arguments [col] becomes MONTH(col), typed int, with the type-mapping argument left null.
        /// </summary>
        private SqlFunctionExpression CreateDatePartFunction(string name, IEnumerable<SqlExpression> arguments)
        {
            return SqlExpressionFactory.Function(name, arguments, typeof(int), null);
        }

        /// <summary>
        /// Needs at least two arguments. ElementAt(1) throws ArgumentOutOfRangeException on a
        /// single-element list, and any arguments after the second are ignored.
        /// </summary>
        private SqlFunctionExpression CreateDateDiffFunction(string part, string format, IEnumerable<SqlExpression> arguments)
        {
            var sqlExpressions = arguments.ElementAt(0);

            var exp = arguments.ElementAt(1);

            // Fragment inserts the unit text verbatim, including its quotes. So DateDayDiff with
            // [start, end] produces DATEDIFF('DAY', start, end), keeping the caller's argument
            // order.
            return SqlExpressionFactory.Function("DATEDIFF",
             new[]
           {
                SqlExpressionFactory.Fragment(part),
                sqlExpressions,
                exp
            }, typeof(int), null);
        }
    }
}
