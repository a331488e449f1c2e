/*
 * A read-only view of a template: its id, its main data sheet and all of its sheets.
 */
using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    public interface ITemplate
    {
        int Id { get; }

        DataSheetEntity Main { get; }

        IReadOnlyList<DataSheetEntity> DataSheets { get; }
    }
}
