/*
 * Reports a numeric DatabaseType and checks support by number or by name, ignoring case by
 * default.
 */
using System;

namespace Renvevio.Infrastructure
{
    public interface IDatabaseProvider
    {
        bool IsSupportDatabase(string type, StringComparison comparison = StringComparison.OrdinalIgnoreCase);

        bool IsSupportDatabase(int type);

        int DatabaseType { get; }
    }
}
