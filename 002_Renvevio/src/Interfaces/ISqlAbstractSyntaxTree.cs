/*
 * Gathers the SQL syntax-tree toolset behind one contract, exposing the parser, translator,
 * corrector, resolver and serializer parts. It builds SELECT statements from many kinds of domain
 * entity. Fragments and expression parts can be packed into compressed bytes and unpacked again.
 * Helpers combine boolean expressions, generate GROUP BY clauses and report unknown identifiers.
 */
using Zennemex.Renvevio.Sql.Ast;
using System.Collections.Generic;
using Zennemex.Renvevio.Sql.Parser;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface ISqlAbstractSyntaxTree
    {
        ExpressionContext CreateContext();
        IExpressionTreeTranslator Translator { get; }
        IExpressionTreeCorrector Corrector { get; }
        IExpressionFragmentSerializer Serializer { get; }
        ISqlAbstractSyntaxParser Parser { get; }
        IExpressionTreeResolver Resolver { get; }

        /// <summary>
        /// Paired with DecompressFromXmlBinary, which turns the byte array back into an object.
        /// Both carry the same constraint: a reference type with a public parameterless
        /// constructor.
        /// </summary>
        byte[] CompressToXmlBinary<T>(T fragment) where T : class, new();
        T DecompressFromXmlBinary<T>(byte[] bytes) where T : class, new();
        /// <summary>
        /// The selector pulls a column reference from each list item, checked against source and
        /// destination field lists. The returned fragment list has the type that
        /// ReportUnknownIdentifier takes as input to produce a message string.
        /// </summary>
        IList<SqlFragment> CheckComplexFieldMapping<T>(IList<T> list, System.Func<T, ColumnReferenceExpression> selector, IList<DataFieldEntity> source, IList<DataFieldEntity> dest);
        FromClause BuildFromExpression(List<TableRelationEntity> relations,List<TableSourceEntity> sources,IList<DataSheetEntity> dataSheets,int id);
        SelectStatement BuildQueryExpression(DataSpecListEntity entity);
        SelectStatement BuildQueryExpression(DataSpecTreeEntity entity);
        SelectStatement BuildQueryExpression(QueryFormulaEntity entity);
        SelectStatement BuildQueryExpression(StrategyChartSourceEntity entity);
        SelectStatement BuildQueryExpression(StrategyLinkTargetEntity entity);
        SelectStatement BuildQueryExpression(WarningEntity entity);
        SelectStatement BuildQueryExpression(ViewEntity entity, System.Func<ViewFieldEntity, string> nameBuilder);
        SelectStatement BuildQueryExpression(ViewCombineEntity entity, System.Func<ViewCombineFieldEntity, string> nameBuilder);
        SelectStatement BuildQueryExpressionForDataList(StrategyChartSourceEntity entity);
        SelectStatement BuildQueryExpression(TemplateEmailEntity entity);
        SelectStatement BuildQueryExpression(InformationEntity entity);

        string ReportUnknownIdentifier(IList<SqlFragment> unknows);
        BooleanExpression CombineBooleanExpressions(IList<BooleanExpression> expressions,bool and);
        string ExtractReferenceFields(SqlFragment fragment);
        GroupByClause GenerateGroupby(QuerySpecification query);
        SqlStatement BuildCommandExpression(CommandEntity entity);
        void BuildCondition(NotificationEntityBase entity);

        /// <summary>
        /// Compress and decompress each act on one ExpressionPart of the info object per call and
        /// return nothing.
        /// </summary>
        void CompressExpression(IExpressionInfo expressionInfo, ExpressionPart part);
        void DecompressExpression(IExpressionInfo expressionInfo,ExpressionPart part);
    }
}
