using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace WorkApplication.Application.WorkFlow
{
    /// <summary>
    /// Activity types as a task row stores them (the values of WorkflowActivityType).
    /// </summary>
    public static class WorkActivityType
    {
        public const int Final = (int)WorkflowActivityType.End;
    }

    /// <summary>
    /// Fills a work context with the forms and formulas a task run uses.
    /// </summary>
    public static class WorkContextDecorator
    {
        /// <summary>
        /// The formulas run for an activity that names none of its own: none.
        /// </summary>
        public static readonly IReadOnlyCollection<int> DefaultFormIds = Array.Empty<int>();

        /// <summary>
        /// Sets the data sheets and the formula ids (each once, in the given order).
        /// </summary>
        public static void SetFormulas(this IWorkContextProvider provider, IList<DataSheetEntity> dataSheets, IEnumerable<int> formulas)
        {
            provider.DataSheets = dataSheets;
            provider.Formulas = formulas.Distinct().ToList();
        }
    }
}
