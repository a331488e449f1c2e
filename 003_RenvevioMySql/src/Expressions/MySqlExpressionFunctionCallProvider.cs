/*
 * Translates date-difference and date-part function requests into MySQL function expressions, and
 * hands every other function to the base provider. GetExpression picks a MySQL unit name for each
 * case. For a difference it also picks a DATE_FORMAT pattern. CreateDateDiffFunction passes both
 * date arguments through CreateDateFormatFunction and feeds the results to TIMESTAMPDIFF.
 * CreateDatePartFunction calls the function named after the unit directly. Every expression is
 * built through the inherited SqlExpressionFactory.
 */
using System;
using Zennemex.Renvevio.Core;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using MySqlConnector;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Expressions;

namespace Renvevio.MySql.Expressions
{
    public class MySqlExpressionFunctionCallProvider : ExpressionFunctionCallProvider
    {
        public MySqlExpressionFunctionCallProvider(ISqlExpressionFactory sqlExpressionFactory)
        : base(sqlExpressionFactory)
        {}

        public override SqlFunctionExpression GetExpression(SqlExpFunction function,
            IReadOnlyList<SqlExpression> arguments)
        {
            // Stays null for any enum value not listed below, so that call is handed to the base
            // provider in the final return.
            SqlFunctionExpression result = null;

            switch (function)
            {
                case SqlExpFunction.DateDiffYear:
                    // Each pattern keeps the fields down to the unit and resets the smaller ones,
                    // so the result counts unit boundaries crossed: a value late in one year and
                    // one early in the next give 1 for YEAR, where TIMESTAMPDIFF on the full
                    // values gives 0.
                    result = CreateDateDiffFunction("YEAR", "'%Y-1-1'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDiffMonth:
                    result = CreateDateDiffFunction("MONTH", "'%Y-%m-1'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDiffDay:
                    result = CreateDateDiffFunction("DAY", "'%Y-%m-%d'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDiffHour:
                    result = CreateDateDiffFunction("HOUR", "'%Y-%m-%d %H:00:00'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDiffMinute:
                    result = CreateDateDiffFunction("MINUTE", "'%Y-%m-%d %H:%i:00'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DateDiffSecond:
                    result = CreateDateDiffFunction("SECOND", "'%Y-%m-%d %H:%i:%s'", Check.NotEmpty(arguments, nameof(arguments)));
                    break;
                case SqlExpFunction.DatePartYear:
                    // Date parts map to MySQL functions of the same name, such as YEAR(x) or
                    // DAYOFYEAR(x), with the argument list passed through unchanged.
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

            return result ?? (base.GetExpression(function, arguments));
        }

        /// <summary>
        /// Emits name(arguments...) typed as int; the number of arguments is not checked here.
        /// </summary>
        private SqlFunctionExpression CreateDatePartFunction(string name, IEnumerable<SqlExpression> arguments)
        {
            var result = SqlExpressionFactory.Function(name, arguments, typeof(int));
            return result;
        }

        private SqlFunctionExpression CreateDateDiffFunction(string part, string format,
            IEnumerable<SqlExpression> arguments)
        {
            // Argument 0 is the start and argument 1 the end; ElementAt throws when fewer than two
            // are given, and any further arguments are ignored. TIMESTAMPDIFF returns end minus
            // start, so the result is negative when the start is later.
            var fromDateTimeExp = arguments.ElementAt(0);
            var toDateTimeExp = arguments.ElementAt(1);

            var leftDateFormatFunc = CreateDateFormatFunction(format, fromDateTimeExp);
            var rightDateFormatFunc = CreateDateFormatFunction(format, toDateTimeExp);

            // The unit goes in as a raw fragment so it is written unquoted, e.g.
            // TIMESTAMPDIFF(MONTH, DATE_FORMAT(a, '%Y-%m-1'), DATE_FORMAT(b, '%Y-%m-1')).
            var result = SqlExpressionFactory.Function(
                   "TIMESTAMPDIFF",
                   new SqlExpression[]
                   {
                       SqlExpressionFactory.Fragment(part),
                       leftDateFormatFunc,
                       rightDateFormatFunc
                   }, typeof(int)
                );

            return result;
        }

        /// <summary>
        /// The format is emitted as a raw fragment, so it must carry its own single quotes, as
        /// every pattern in GetExpression does; MySQL reads the formatted string back as a datetime
        /// inside TIMESTAMPDIFF.
        /// </summary>
        private SqlFunctionExpression CreateDateFormatFunction(string format, SqlExpression argument)
        {
            var result = SqlExpressionFactory.Function(
                   "DATE_FORMAT",
                   new SqlExpression[]
                   {
                       argument,
                       SqlExpressionFactory.Fragment(format)
                   }, typeof(string));

            return result;
        }
    }
}
