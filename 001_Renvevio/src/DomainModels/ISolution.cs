using System;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Marked obsolete; project details are held in RenvevioProject.
    /// </summary>
    [Obsolete]
    public interface ISolution : IMutableAnnotatable
    {
        string Key { get; }

        string Name { get; }

        string Connection { get; }

        int DatabaseType { get; }

        int State { get; set; }
    }
}
