/*
 * Builds EF Core relational SQL expressions for reading data sheets. Row selections for master,
 * detail and linked sheets produce SelectContext objects, which later calls refine with
 * predicates, orderings, pagination, counts and projections. Predicate builders return
 * SqlExpression values that BuildLogicPredicate can merge. Several selection overloads also return
 * a QuerySourceContext through an out parameter. The dept and user entity types and the expression
 * factory are exposed for callers building their own expressions.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface ISqlExpressionBuilder
    {
        IEntityType DeptEntityType { get; }
        IEntityType UserEntityType { get; }
        ISqlExpressionFactory ExpressionFactory { get; }
        IEnumerable<SelectContext> SelectRows(IList<DataSheetEntity> sheets,int key);
        /// <summary>
        /// row defaults to 1 when omitted; the keyed SelectMasterRows overload has the same
        /// default.
        /// </summary>
        SelectContext SelectRows(DataSheetEntity sheet,IList<DataFieldEntity> columns, int key,int row=1);
        /// <summary>
        /// The query source comes back through the out parameter, and the predicate filters the
        /// sheet's fields.
        /// </summary>
        SelectContext SelectRows(DataSheetEntity sheet, Predicate<DataFieldEntity> fieldFilter, out QuerySourceContext queryContext);
        SelectContext SelectDetailRows(IList<DataSheetEntity> sheets, int sheetId, Predicate<DataFieldEntity> fieldFilter, out QuerySourceContext queryContext);
        SelectContext SelectMasterRows(DataSheetEntity sheet, ICollection<DefinedColumn> columns,int key,int row=1);
        SelectContext SelectMasterRows(DataSheetEntity sheet, ICollection<DefinedColumn> columns);
        SelectContext SelectRows(SelectContext outer, DataSheetEntity sheet, Predicate<DataFieldEntity> predicate, Func<DataFieldEntity, RelationalTypeMapping> func);
        /// <summary>
        /// offset is nullable, so a limit can be applied with no offset.
        /// </summary>
        void BuildSelectPagination(SelectContext selectContext, int limit, int? offset);
        IEnumerable<OrderingExpression> BuildColumnOrderings(IEnumerable<DataFieldEntity> columns,TableExpressionBase table);
        SqlExpression BuildLeftMatchPredicate(SelectContext selectContext,SqlExpression match,IEnumerable<string> paths);
        SqlExpression BuildRangeLimitPredicate(SelectContext selectContext, SqlExpression match, IReadOnlyCollection<int> limit);
        SqlExpression BuildLogicPredicate(IEnumerable<SqlExpression> expressions,bool and);
        SqlExpression BuildUnlockPredicate(SelectContext selectContext, DataSheetEntity sheet);
        IEnumerable<SqlExpression> BuildExpressions(IEnumerable<string> fragments, bool requiresBrackets = false);
        IEnumerable<SqlExpression> BuildPredicate(SelectContext selectContext, DataSheetEntity sheet, IReadOnlyList<PredicateParam> predicates, IReadOnlyDictionary<int, RelationalTypeMapping> typeMapping);
        IEnumerable<SqlExpression> BuildLikePredicate(SelectContext selectContext, IReadOnlyCollection<DataFieldEntity> limit, PredicateParam like);
        SelectContext BuildSelectCount(SelectContext selectContext);
        /// <summary>
        /// requiresBrackets defaults to true here but to false in the fragments-only overload.
        /// Calls that leave the argument out therefore behave differently between the two.
        /// </summary>
        IEnumerable<SqlExpression> BuildExpressions(SelectContext selectContext, IEnumerable<string> fragments, Func<string, string> tableName, Func<string, string> fieldName, IUserContextAccessor accessor, IDbContextProvider contextProvider, bool requiresBrackets = true);
        SelectContext SelectMasterRows(DataSheetEntity sheet, IList<DataFieldEntity> columns);
        SelectContext SelectLinkRows(DataSheetEntity sheet, IList<DataFieldEntity> columns, out QuerySourceContext queryContext);

        SelectContext SelectLinkDetailRows(IList<DataSheetEntity> sheets, List<System.Collections.Generic.KeyValuePair<DataFieldEntity, DataFieldEntity>> columns, int key, int index);
        void SelectProjection(SelectExpression select, SelectExpression alias);
        void SelectFromTable(SelectExpression select, TableExpressionBase table);
    }
}
