namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Visitor in the "Visitor" pattern/sense
    /// </summary>
    public abstract class SqlFragmentVisitor
    {
        /// <summary>
        /// Visits the specified fragment.
        /// </summary>
        /// <param name="fragment">The fragment.</param>
        public abstract void Visit(SqlFragment fragment);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(RealLiteral node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(TopRowFilter node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(NullLiteral node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(IdentifierLiteral node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(IntegerLiteral node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(ParenthesisExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(OutputClause node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(MultiPartIdentifierCallTarget node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(ScalarSubquery node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(HavingClause node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(StatementList node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(BooleanParenthesisExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(TableReferenceExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(CastCall node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(WhereClause node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(BooleanNotExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(SystemVariable node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(UnaryExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(LikePredicate node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(QuerySpecification node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(BooleanIsNullExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(Identifier node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(BinaryExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(BooleanTernaryExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(AssignmentSetClause node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(MultiPartIdentifier node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(ColumnReferenceExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(BooleanComparisonExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(BooleanBinaryExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(OffsetClause node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(VariableReference node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(SelectScalarExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(QualifiedJoin node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(FromClause node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(GroupByClause node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(ExpressionGroupingSpecification node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(CompositeGroupingSpecification node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(SqlDataTypeReference node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(SelectStatement node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(UpdateStatement node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(UpdateSpecification node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(DeleteSpecification node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(DeleteStatement node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(SimpleWhenClause node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(SimpleCaseExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(SelectSetVariable node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(SearchedWhenClause node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(SearchedCaseExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(ConvertCall node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(QueryParenthesisExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(BinaryQueryExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(FunctionCall node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(IdentifierOrValueExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(StringLiteral node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(OrderByClause node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(ExpressionWithSortOrder node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(GlobalVariableExpression node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(InPredicate node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(TableReferenceWithAlias node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(TableReferenceWithAliasAndColumns node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(QueryDerivedTable node);
        /// <summary>
        /// Visits the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Visit(ExistsPredicate node);
		
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(RealLiteral node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(TopRowFilter node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(NullLiteral node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(IdentifierLiteral node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(IntegerLiteral node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(ParenthesisExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(OutputClause node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(MultiPartIdentifierCallTarget node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(ScalarSubquery node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(HavingClause node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(StatementList node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(BooleanParenthesisExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(TableReferenceExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(CastCall node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(WhereClause node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(BooleanNotExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(SystemVariable node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(UnaryExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(LikePredicate node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(QuerySpecification node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(BooleanIsNullExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(Identifier node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(BinaryExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(BooleanTernaryExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(AssignmentSetClause node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(MultiPartIdentifier node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(ColumnReferenceExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(BooleanComparisonExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(BooleanBinaryExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(OffsetClause node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(VariableReference node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(SelectScalarExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(QualifiedJoin node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(FromClause node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(GroupByClause node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(ExpressionGroupingSpecification node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(CompositeGroupingSpecification node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(SqlDataTypeReference node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(SelectStatement node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(UpdateStatement node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(UpdateSpecification node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(DeleteSpecification node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(DeleteStatement node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(SimpleWhenClause node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(SimpleCaseExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(SelectSetVariable node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(SearchedWhenClause node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(SearchedCaseExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(ConvertCall node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(QueryParenthesisExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(BinaryQueryExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(FunctionCall node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(IdentifierOrValueExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(StringLiteral node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(OrderByClause node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(ExpressionWithSortOrder node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(GlobalVariableExpression node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(InPredicate node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(TableReferenceWithAlias node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(TableReferenceWithAliasAndColumns node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(QueryDerivedTable node);
        /// <summary>
        /// Explicits the visit.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void ExplicitVisit(ExistsPredicate node);
    }
}

namespace Zennemex.Renvevio.Sql
{
    /// <summary>
    /// Casing applied to SQL keywords when text is produced. For example, "select from" becomes
    /// "SELECT FROM" with Uppercase and "Select From" with PascalCase.
    /// </summary>
    public enum KeywordCasing
    {
        /// <summary>
        /// abc def
        /// </summary>
        Lowercase,
        /// <summary>
        /// ABC DEF
        /// </summary>
        Uppercase,
        /// <summary>
        /// Abc Def
        /// </summary>
        PascalCase
    }
}
