using System.Collections.Generic;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Zennemex.Renvevio.Sql;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// Remaps ids in copied expression nodes with the given sheet and field maps.
    /// </summary>
    public interface IExpressionTreeConvertor
    {
        IExpressionFragmentSerializer Serializer { get; }

        /// <summary>
        /// t_ast_template转换
        /// 
        /// id -> clsid
        /// sheetid -> sheetid
        /// fieldid -> fieldid
        /// 其他 -> clspid
        /// </summary>
        /// <param name="dataSheets"></param>
        /// <param name="nodes"></param>
        void Convert(IReadOnlyDictionary<int, int> sheetMap, IReadOnlyDictionary<int, int> fieldMap, 
            IList<DataSheetEntity> dataSheets,
            params object[] nodes);

        /// <summary>
        /// t_ast_action转换
        /// 
        /// sheetid -> sheetid
        /// parameterid -> parameterid
        /// fieldid -> fieldid
        /// 
        /// contextid -> contextid
        /// variableid -> variableid
        /// templateid -> templateid
        /// fragmentid -> fragmentid
        /// 
        /// id -> id
        /// pid -> pid
        /// </summary>
        /// <param name="sheetMap"></param>
        /// <param name="fieldMap"></param>
        /// <param name="nodes"></param>
        void Convert(IReadOnlyDictionary<int, int> sheetMap, IReadOnlyDictionary<int, int> fieldMap,
            IList<DataSheetEntity> dataSheets,
            IEnumerable<object> nodes);
    }


}
