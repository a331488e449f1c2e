/*
 * Carries the SQL expression parts of one query source: the Main and Dept tables, the optional
 * FillUser and ModifyUser tables, and the Rid, FillUid and FillOid expressions. These are fixed at
 * construction, while the date and name expressions are settable so they can be filled in
 * afterwards.
 */
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace Renvevio.DomainModels
{
    public class QuerySourceContext
    {
        /// <summary>
        /// fillUser and modifyUser may be left null; no argument is checked for null here.
        /// </summary>
        public QuerySourceContext(TableExpressionBase main, TableExpressionBase dept, SqlExpression rid,
            SqlExpression fillUid, SqlExpression fillOid, TableExpressionBase fillUser = null,
            TableExpressionBase modifyUser = null)
        {
            Main = main;
            Dept = dept;
            Rid = rid;
            FillUid = fillUid;
            FillOid = fillOid;
            FillUser = fillUser;
            ModifyUser = modifyUser;
        }

        public TableExpressionBase Main { get; }
        public TableExpressionBase Dept { get; }
        public TableExpressionBase FillUser { get; }
        public TableExpressionBase ModifyUser { get; }

        public SqlExpression Rid { get; }
        public SqlExpression FillUid { get; }
        public SqlExpression FillOid { get; }
        /// <summary>
        /// These five stay null until set after construction.
        /// </summary>
        public SqlExpression FillDate { get; set; }
        public SqlExpression ModifyDate { get; set; }
        public SqlExpression FillUserName { get; set; }
        public SqlExpression FillDeptName { get; set; }
        public SqlExpression ModifyUserName { get; set; }
    }
}
