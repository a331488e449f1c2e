/*
 * Fluent builder: FromObject and the With methods return IDbConnectionBuilder so that settings can
 * be chained. Build then returns a string, and BuildDbConnection returns an ADO.NET DbConnection.
 * ToObject<T> returns an instance of a class type the caller chooses, and the IDatabaseProvider
 * base reports the database type.
 */
using System.Collections.Generic;
using System.Data.Common;
using Renvevio.Infrastructure;

namespace Renvevio.Infrastructure
{
    public interface IDbConnectionBuilder : IDatabaseProvider
    {
        string Build();

        DbConnection BuildDbConnection();

        IDbConnectionBuilder FromObject<T>(T value) where T : class;

        T ToObject<T>() where T : class;

        IDbConnectionBuilder WithConnection(string connectionString);

        IDbConnectionBuilder WithPassword(string password);

        IDbConnectionBuilder WithServer(string address, string database, uint port = 0, bool persistsecurity = false);

        IDbConnectionBuilder WithCredential(string userId, string password);

        IDbConnectionBuilder WithPooling(bool pooling, int minSize, int maxSize);

        IDbConnectionBuilder WithOption(IReadOnlyDictionary<string, object> options);
    }
}
