/*
 * Translates the date part and date difference members of SqlExpFunction into PostgreSQL SQL
 * expressions and leaves every other function to the base ExpressionFunctionCallProvider.
 * GetExpression picks a unit keyword for the requested function and passes it, together with the
 * caller's arguments, to one of two private builders. Both builders put the unit first as a raw
 * SQL fragment and then call the SqlExpressionFactory inherited from the base class. Part
 * extraction becomes DATE_PART, and differences become the function _datediff in the public
 * schema, which the database itself has to provide.
 */
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Expressions;

namespace Renvevio.Postgre.Expressions
{
    public class PostgreExpressionFunctionCallProvider : ExpressionFunctionCallProvider
    {
        public PostgreExpressionFunctionCallProvider(
            ISqlExpressionFactory sqlExpressionFactory)
            : base(sqlExpressionFactory)
        {
        }

        /// <summary>
        /// The unit strings carry their own single quotes, so the raw fragment is written as a SQL
        /// string literal. Arguments go through Check.NotEmpty only in the cases handled here, and
        /// functions without a case reach the base class without that check.
        /// </summary>
        public override SqlFunctionExpression GetExpression(
            SqlExpFunction function, 
            IReadOnlyList<SqlExpression> arguments)
        {
            SqlFunctionExpression result = null;

            switch (function)
            {
                case SqlExpFunction.DateTimeYear:
                    
                    // For example, DateTimeYear with the argument x produces DATE_PART('year', x).
                    result = CreateDatePartFunction(
                        "'year'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateTimeMonth:

                    result = CreateDatePartFunction(
                        "'month'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateTimeDay:

                    result = CreateDatePartFunction(
                        "'day'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateTimeDayOfYear:

                    // 'doy' is PostgreSQL's unit for the day of the year, which runs from 1 to
                    // 366.
                    result = CreateDatePartFunction(
                        "'doy'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateTimeHour:

                    result = CreateDatePartFunction(
                        "'hour'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateTimeMinute:

                    result = CreateDatePartFunction(
                        "'minute'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateTimeSecond:

                    result = CreateDatePartFunction(
                        "'second'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateDiffYear:

                    // For example, DateDiffYear with the arguments a and b produces
                    // public._datediff('year', a, b), keeping the caller's argument order.
                    result = CreateDateDiffFunction(
                        "'year'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateDiffMonth:

                    result = CreateDateDiffFunction(
                        "'month'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateDiffDay:

                    result = CreateDateDiffFunction(
                        "'day'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateDiffHour:

                    result = CreateDateDiffFunction(
                        "'hour'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateDiffMinute:

                    result = CreateDateDiffFunction(
                        "'minute'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;

                case SqlExpFunction.DateDiffSecond:

                    result = CreateDateDiffFunction(
                        "'second'",
                        Check.NotEmpty(arguments, nameof(arguments)));

                    break;
            }

            // A null result means the switch had no case for the function, so the base provider
            // translates it instead.
            return result ?? base.GetExpression(function, arguments);
        }

        private SqlFunctionExpression CreateDatePartFunction(
            string part,
            IEnumerable<SqlExpression> arguments)
        {
            // Prepend puts the unit before the caller's arguments, because DATE_PART takes the
            // unit as its first parameter.
            var args = arguments.Prepend(
                SqlExpressionFactory.Fragment(part));

            // The result is typed double, as PostgreSQL returns a double precision value from
            // DATE_PART (seconds keep their fraction).
            return base.SqlExpressionFactory.Function(
                "DATE_PART",
                args,
                typeof(double),
                null);
        }

        private SqlFunctionExpression CreateDateDiffFunction(
            string part,
            IEnumerable<SqlExpression> arguments)
        {
            var args = arguments.Prepend(
                SqlExpressionFactory.Fragment(part));

            // The schema-qualified overload is used so that the call is written as
            // public._datediff, and the result is typed int.
            return base.SqlExpressionFactory.Function(
                "public",
                "_datediff",
                args,
                typeof(int),
                null);
        }
    }
}
