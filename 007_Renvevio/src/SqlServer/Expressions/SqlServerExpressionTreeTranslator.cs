using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Generic;
using Renvevio.Expressions;
using Renvevio.Interfaces;

namespace Renvevio.SqlServer.Expressions
{
    /// <summary>
    /// Formulas are written in T-SQL, so SQL Server takes TOP and OFFSET … FETCH as the base
    /// translator writes them.
    /// </summary>
    public class SqlServerExpressionTreeTranslator : ExpressionTreeTranslator
    {
        public SqlServerExpressionTreeTranslator(
            ISqlGenerationHelper sqlGenerationHelper,
            IEnumerable<IExpressionFragmentTranslator> translators)
            : base(sqlGenerationHelper, translators)
        {
        }
    }
}
