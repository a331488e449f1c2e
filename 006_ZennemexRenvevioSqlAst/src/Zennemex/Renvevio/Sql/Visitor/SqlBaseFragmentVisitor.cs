/*
 * Provides a default walk over the SQL syntax tree. Each node-specific ExplicitVisit descends by
 * handing this same visitor to the node's AcceptChildren. Each node-specific Visit upcasts and
 * funnels into the single Visit(SqlFragment) overload, which hands the visitor back to the
 * fragment through Accept. A subclass overrides only the node types it cares about and inherits
 * descent for the rest. The visitor holds no state of its own, so anything gathered during a walk
 * lives in the subclass.
 */
using Zennemex.Renvevio.Sql.Ast;

namespace Zennemex.Renvevio.Sql.Visitor
{
    /// <summary>
    /// Abstract, so it is used only as a base. Each node type it handles gets both an ExplicitVisit
    /// and a Visit override, 62 of each. A node type added to the tree needs both members here, or
    /// it gets no default from this class.
    /// </summary>
    public abstract class SqlBaseFragmentVisitor : SqlFragmentVisitor
    {
        /// <summary>
        /// Descends by passing this visitor to the node's children, so each child is handled by
        /// whichever override the runtime subclass supplies. A subclass that overrides an
        /// ExplicitVisit and neither calls base nor node.AcceptChildren(this) cuts the walk off
        /// below that node. For example, overriding ExplicitVisit(ScalarSubquery) without calling
        /// base keeps a search out of nested subqueries. Calling base first or last decides whether
        /// the subclass's own work runs before or after the children.
        /// </summary>
        public override void ExplicitVisit(RealLiteral node) => node.AcceptChildren(this);

        public override void ExplicitVisit(TopRowFilter node) => node.AcceptChildren(this);

        public override void ExplicitVisit(NullLiteral node) => node.AcceptChildren(this);

        public override void ExplicitVisit(IdentifierLiteral node) => node.AcceptChildren(this);

        public override void ExplicitVisit(IntegerLiteral node) => node.AcceptChildren(this);

        public override void ExplicitVisit(ParenthesisExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(OutputClause node) => node.AcceptChildren(this);

        public override void ExplicitVisit(ScalarSubquery node) => node.AcceptChildren(this);

        public override void ExplicitVisit(HavingClause node) => node.AcceptChildren(this);

        public override void ExplicitVisit(StatementList node) => node.AcceptChildren(this);

        public override void ExplicitVisit(BooleanParenthesisExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(CastCall node) => node.AcceptChildren(this);

        public override void ExplicitVisit(WhereClause node) => node.AcceptChildren(this);

        public override void ExplicitVisit(BooleanNotExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(SystemVariable node) => node.AcceptChildren(this);

        public override void ExplicitVisit(UnaryExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(LikePredicate node) => node.AcceptChildren(this);

        public override void ExplicitVisit(QuerySpecification node) => node.AcceptChildren(this);

        public override void ExplicitVisit(BooleanIsNullExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(Identifier node) => node.AcceptChildren(this);

        public override void ExplicitVisit(BinaryExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(BooleanTernaryExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(AssignmentSetClause node) => node.AcceptChildren(this);

        public override void ExplicitVisit(MultiPartIdentifier node) => node.AcceptChildren(this);

        public override void ExplicitVisit(ColumnReferenceExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(BooleanComparisonExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(BooleanBinaryExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(OffsetClause node) => node.AcceptChildren(this);

        public override void ExplicitVisit(VariableReference node) => node.AcceptChildren(this);

        public override void ExplicitVisit(SelectScalarExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(QualifiedJoin node) => node.AcceptChildren(this);

        public override void ExplicitVisit(FromClause node) => node.AcceptChildren(this);

        public override void ExplicitVisit(GroupByClause node) => node.AcceptChildren(this);

        public override void ExplicitVisit(ExpressionGroupingSpecification node) => node.AcceptChildren(this);

        public override void ExplicitVisit(CompositeGroupingSpecification node) => node.AcceptChildren(this);

        public override void ExplicitVisit(SqlDataTypeReference node) => node.AcceptChildren(this);

        /// <summary>
        /// Overriding a statement-level method such as this one lets a subclass act once per
        /// SelectStatement node and still reach the nested clauses by calling base. Skipping base
        /// leaves those clauses unvisited by this walk.
        /// </summary>
        public override void ExplicitVisit(SelectStatement node) => node.AcceptChildren(this);

        public override void ExplicitVisit(UpdateStatement node) => node.AcceptChildren(this);

        public override void ExplicitVisit(UpdateSpecification node) => node.AcceptChildren(this);

        public override void ExplicitVisit(DeleteSpecification node) => node.AcceptChildren(this);

        public override void ExplicitVisit(DeleteStatement node) => node.AcceptChildren(this);

        public override void ExplicitVisit(SimpleWhenClause node) => node.AcceptChildren(this);

        public override void ExplicitVisit(SimpleCaseExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(SelectSetVariable node) => node.AcceptChildren(this);

        public override void ExplicitVisit(SearchedWhenClause node) => node.AcceptChildren(this);

        public override void ExplicitVisit(SearchedCaseExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(ConvertCall node) => node.AcceptChildren(this);

        public override void ExplicitVisit(QueryParenthesisExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(BinaryQueryExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(FunctionCall node) => node.AcceptChildren(this);

        public override void ExplicitVisit(IdentifierOrValueExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(StringLiteral node) => node.AcceptChildren(this);

        public override void ExplicitVisit(OrderByClause node) => node.AcceptChildren(this);

        public override void ExplicitVisit(ExpressionWithSortOrder node) => node.AcceptChildren(this);

        public override void ExplicitVisit(GlobalVariableExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(InPredicate node) => node.AcceptChildren(this);

        public override void ExplicitVisit(MultiPartIdentifierCallTarget node) => node.AcceptChildren(this);

        public override void ExplicitVisit(TableReferenceExpression node) => node.AcceptChildren(this);

        public override void ExplicitVisit(QueryDerivedTable node) => node.AcceptChildren(this);

        public override void ExplicitVisit(TableReferenceWithAlias node) => node.AcceptChildren(this);

        public override void ExplicitVisit(TableReferenceWithAliasAndColumns node) => node.AcceptChildren(this);

        /// <summary>
        /// Last of the descending overrides. Each ExplicitVisit above repeats the same one-line
        /// body with no shared helper, so changing how all nodes descend means editing every one of
        /// them.
        /// </summary>
        public override void ExplicitVisit(ExistsPredicate node) => node.AcceptChildren(this);


        /// <summary>
        /// Central hook for the Visit family: every typed overload below ends here, and it returns
        /// control to the fragment through Accept with this visitor. A subclass that overrides only
        /// this method sees every typed Visit call routed through this class, with the runtime node
        /// still available for type tests.
        /// </summary>
        public override void Visit(SqlFragment fragment) => fragment.Accept(this);


        /// <summary>
        /// The cast is what makes this delegate instead of recursing. With the static type
        /// RealLiteral, Visit(node) would bind to this same overload and call itself until the
        /// stack overflows. Visit((SqlFragment) node) selects the SqlFragment overload at compile
        /// time, and because that overload is virtual, a subclass override of it still runs.
        /// </summary>
        public override void Visit(RealLiteral node) => Visit((SqlFragment) node);

        public override void Visit(TopRowFilter node) => Visit((SqlFragment) node);

        public override void Visit(NullLiteral node) => Visit((SqlFragment) node);

        public override void Visit(IdentifierLiteral node) => Visit((SqlFragment) node);

        public override void Visit(IntegerLiteral node) => Visit((SqlFragment) node);

        public override void Visit(ParenthesisExpression node) => Visit((SqlFragment) node);

        public override void Visit(OutputClause node) => Visit((SqlFragment) node);

        public override void Visit(ScalarSubquery node) => Visit((SqlFragment) node);

        public override void Visit(HavingClause node) => Visit((SqlFragment) node);

        public override void Visit(StatementList node) => Visit((SqlFragment) node);

        public override void Visit(BooleanParenthesisExpression node) => Visit((SqlFragment) node);

        public override void Visit(CastCall node) => Visit((SqlFragment) node);

        public override void Visit(WhereClause node) => Visit((SqlFragment) node);

        public override void Visit(BooleanNotExpression node) => Visit((SqlFragment) node);

        public override void Visit(SystemVariable node) => Visit((SqlFragment) node);

        public override void Visit(UnaryExpression node) => Visit((SqlFragment) node);

        public override void Visit(LikePredicate node) => Visit((SqlFragment) node);

        public override void Visit(QuerySpecification node) => Visit((SqlFragment) node);

        public override void Visit(BooleanIsNullExpression node) => Visit((SqlFragment) node);

        public override void Visit(Identifier node) => Visit((SqlFragment) node);

        public override void Visit(BinaryExpression node) => Visit((SqlFragment) node);

        public override void Visit(BooleanTernaryExpression node) => Visit((SqlFragment) node);

        public override void Visit(AssignmentSetClause node) => Visit((SqlFragment) node);

        public override void Visit(MultiPartIdentifier node) => Visit((SqlFragment) node);

        public override void Visit(ColumnReferenceExpression node) => Visit((SqlFragment) node);

        public override void Visit(BooleanComparisonExpression node) => Visit((SqlFragment) node);

        public override void Visit(BooleanBinaryExpression node) => Visit((SqlFragment) node);

        public override void Visit(OffsetClause node) => Visit((SqlFragment) node);

        public override void Visit(VariableReference node) => Visit((SqlFragment) node);

        public override void Visit(SelectScalarExpression node) => Visit((SqlFragment) node);

        public override void Visit(QualifiedJoin node) => Visit((SqlFragment) node);

        public override void Visit(FromClause node) => Visit((SqlFragment) node);

        public override void Visit(GroupByClause node) => Visit((SqlFragment) node);

        public override void Visit(ExpressionGroupingSpecification node) => Visit((SqlFragment) node);

        public override void Visit(CompositeGroupingSpecification node) => Visit((SqlFragment) node);

        public override void Visit(SqlDataTypeReference node) => Visit((SqlFragment) node);

        /// <summary>
        /// Like every typed Visit here, this adds no behaviour of its own. Overriding it in a
        /// subclass takes SelectStatement nodes out of the funnel, so an override of
        /// Visit(SqlFragment) no longer sees them unless the new method calls base.
        /// </summary>
        public override void Visit(SelectStatement node) => Visit((SqlFragment) node);

        public override void Visit(UpdateStatement node) => Visit((SqlFragment) node);

        public override void Visit(UpdateSpecification node) => Visit((SqlFragment) node);

        public override void Visit(DeleteSpecification node) => Visit((SqlFragment) node);

        public override void Visit(DeleteStatement node) => Visit((SqlFragment) node);

        public override void Visit(SimpleWhenClause node) => Visit((SqlFragment) node);

        public override void Visit(SimpleCaseExpression node) => Visit((SqlFragment) node);

        public override void Visit(SelectSetVariable node) => Visit((SqlFragment) node);

        public override void Visit(SearchedWhenClause node) => Visit((SqlFragment) node);

        public override void Visit(SearchedCaseExpression node) => Visit((SqlFragment) node);

        public override void Visit(ConvertCall node) => Visit((SqlFragment) node);

        public override void Visit(QueryParenthesisExpression node) => Visit((SqlFragment) node);

        public override void Visit(BinaryQueryExpression node) => Visit((SqlFragment) node);

        public override void Visit(FunctionCall node) => Visit((SqlFragment) node);

        public override void Visit(IdentifierOrValueExpression node) => Visit((SqlFragment) node);

        public override void Visit(StringLiteral node) => Visit((SqlFragment) node);

        public override void Visit(OrderByClause node) => Visit((SqlFragment) node);

        public override void Visit(ExpressionWithSortOrder node) => Visit((SqlFragment) node);

        public override void Visit(GlobalVariableExpression node) => Visit((SqlFragment) node);

        public override void Visit(InPredicate node) => Visit((SqlFragment) node);

        public override void Visit(MultiPartIdentifierCallTarget node) => Visit((SqlFragment) node);

        public override void Visit(TableReferenceExpression node) => Visit((SqlFragment) node);

        public override void Visit(QueryDerivedTable node) => Visit((SqlFragment) node);

        public override void Visit(TableReferenceWithAlias node) => Visit((SqlFragment) node);

        public override void Visit(TableReferenceWithAliasAndColumns node) => Visit((SqlFragment) node);

        /// <summary>
        /// Final typed overload, following the same upcast pattern. A new node type added after it
        /// needs the same cast, or its Visit binds back to itself.
        /// </summary>
        public override void Visit(ExistsPredicate node) => Visit((SqlFragment) node);
    }
}
