/*
 * Gives consumers a LiteDB ILiteDatabase through a get-only property.
 */
using LiteDB;

namespace Renvevio.Interfaces
{
    public interface ILiteDatabaseStore
    {
        ILiteDatabase Database { get; }
    }
}
