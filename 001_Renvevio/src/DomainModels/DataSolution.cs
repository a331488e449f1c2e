/*
 * A named data source with a connection string, a database type code and a state. It derives from
 * EF Core's Annotatable so annotations can be attached to it. Key, Connection and DatabaseType are
 * fixed when the object is constructed.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Renvevio.DomainModels
{
    [System.Obsolete]
    public class DataSolution : Annotatable, ISolution
    {
        public DataSolution(string key, string connection, int databaseType)
        {
            Key = key;
            Connection = connection;
            DatabaseType = databaseType;
        }

        public string Key { get; }

        public string Name { get; set; }

        public string Connection { get; }

        public int DatabaseType { get; }

        public int State { get; set; }
    }
}
