/*
 * Turns the date functions of the expression language into SQL Server DATEPART and DATEDIFF calls
 * when EF Core builds a query. GetExpression picks the date-part keyword from the function value
 * and hands it, with the arguments, to one of two private builders. Each builder puts the keyword
 * first and types the result as int, using the factory and the int type and mapping held by the
 * base. Any function the switch does not name goes to the base provider unchanged.
 */
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Expressions;

namespace Renvevio.SqlServer.Expressions
{
    /// <summary>
    /// Maps the date-part and date-difference functions to DATEPART and DATEDIFF; any other
    /// function falls through to the base provider.
    /// </summary>
    public class SqlServerExpressionFunctionCallProvider : ExpressionFunctionCallProvider
    {
        /// <summary>
        /// The factory goes to the base, which exposes it as SqlExpressionFactory for the two
        /// builders.
        /// </summary>
        public SqlServerExpressionFunctionCallProvider(ISqlExpressionFactory sqlExpressionFactory)
            : base(sqlExpressionFactory)
        {
        }

        /// <summary>
        /// The switch covers thirteen functions: seven go to DATEPART and six to DATEDIFF.
        /// </summary>
        public override SqlFunctionExpression GetExpression(SqlExpFunction function, IReadOnlyList<SqlExpression> arguments)
        {
            // Stays null unless a case matches; null is how the method knows to fall back.
            SqlFunctionExpression result = null;

            switch (function)
            {
                case SqlExpFunction.DateTimeYear:
                    // Arguments pass through Check.NotEmpty only in a matched case. An unmatched
                    // function reaches the base without that check here.
                    result = CreateDatePartFunction("year", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateTimeMonth:
                    result = CreateDatePartFunction("month", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateTimeDayOfYear:
                    // dayofyear counts days from January 1, so February 1 gives 32.
                    result = CreateDatePartFunction("dayofyear", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateTimeDay:
                    result = CreateDatePartFunction("day", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateTimeHour:
                    result = CreateDatePartFunction("hour", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateTimeMinute:
                    result = CreateDatePartFunction("minute", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateTimeSecond:
                    result = CreateDatePartFunction("second", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDiffYear:
                    // DATEDIFF counts crossed boundaries, not whole spans: from December 31 to
                    // January 1 in year parts gives 1.
                    result = CreateDateDiffFunction("year", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDiffMonth:
                    result = CreateDateDiffFunction("month", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDiffDay:
                    result = CreateDateDiffFunction("day", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDiffHour:
                    result = CreateDateDiffFunction("hour", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDiffMinute:
                    result = CreateDateDiffFunction("minute", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDiffSecond:
                    result = CreateDateDiffFunction("second", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
            }

            // A null result means no case matched, so the base provider decides.
            return result ?? base.GetExpression(function, arguments);
        }

        /// <summary>
        /// DATEPART(part, date).
        /// </summary>
        private SqlFunctionExpression CreateDatePartFunction(string part, IEnumerable<SqlExpression> arguments)
        {
            // Prepend puts the part ahead of every argument, so DateTimeYear with d gives
            // DATEPART(year, d). Fragment writes the part as raw text, so it must be a valid SQL
            // Server date-part keyword.
            return SqlExpressionFactory.Function("DATEPART",
                arguments.Prepend(SqlExpressionFactory.Fragment(part)), IntType, IntTypeMapping);
        }

        /// <summary>
        /// DATEDIFF(part, start, end).
        /// </summary>
        private SqlFunctionExpression CreateDateDiffFunction(string part, IEnumerable<SqlExpression> arguments)
        {
            // Take(2) keeps only the first two arguments, so (a, b, c) gives DATEDIFF(day, a, b).
            // The result is an int, so SQL Server raises an error past that range, for example
            // seconds across roughly 68 years.
            return SqlExpressionFactory.Function("DATEDIFF",
                arguments.Take(2).Prepend(SqlExpressionFactory.Fragment(part)), IntType, IntTypeMapping);
        }
    }
}
