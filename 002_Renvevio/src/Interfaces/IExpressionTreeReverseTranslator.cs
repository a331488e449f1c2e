/*
 * Turns an expression object back into a string using a settable list of data sheets, and exposes
 * a HavingFragment string separately.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 反向解析器
    /// </summary>
    public interface IExpressionTreeReverseTranslator
    {
        IList<DataSheetEntity> DataSheets{ get; set; }

        string Translate(object expression);

        string HavingFragment { get; }
    }
}
