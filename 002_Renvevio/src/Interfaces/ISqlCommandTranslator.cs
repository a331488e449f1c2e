/*
 * Declares text-level SQL helpers that work on StringBuilders and plain strings. They translate
 * system values and symbols, and table and field names checked against data sheet definitions.
 * They also translate join and condition operator names and build FROM clause text from relations
 * and table sources. Node attributes are read by path, database functions listed and query
 * property strings parsed.
 */
using Renvevio.DomainModels;
using Antlr4.Runtime.Tree;
using System;
using System.Collections.Generic;
using System.Text;

namespace Renvevio.Interfaces
{
    public interface ISqlCommandTranslator
    {

        List<string[]> GetMultiNodeAllAttribute(string path);
        List<string[]> GetDbFunctions();

        StringBuilder TranslateSystemValue(StringBuilder source, object value);
        void TranslateSystemSymbol(StringBuilder builder);
        IList<DataSheetEntity> ParseSqlCommandParameter(string expression, IList<DataSheetEntity> dataSheets);
        IList<DataSheetEntity> ParseSqlCommandParameter(IEnumerable<string> source, IList<DataSheetEntity> dataSheets);
        void TranslateTableFieldName(StringBuilder builder, IEnumerable<DataSheetEntity> dataSheets);

        /// <summary>
        /// Takes per-field and per-table callbacks in place of a StringBuilder.
        /// </summary>
        void TranslateTableFieldName(IEnumerable<DataSheetEntity> dataSheets, Action<DataSheetEntity, DataFieldEntity> fieldAction, Action<DataSheetEntity> tableAction);

        string TranslateJoinOperator(string type);
        string CombineRelation(ICollection<TableRelationEntity> relations);
        string BuildFromExpression(IList<TableRelationEntity> relations, IList<TableSourceEntity> sources, IList<DataSheetEntity> dataSheets,int id);
        string TranslateConditionOperator(string type);
        List<QueryParamList> ParseQueryProperties(string[] s);
    }
}
