/*
 * Mapping sets a property's column name and DbType, with size and scale defaulting to 0;
 * DefaultCase returns a string from a given string.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data;

namespace Renvevio.Infrastructure
{
    public interface IDbTypeMapping
    {
        void Mapping(PropertyBuilder property, string name, DbType dbType, int size = 0, int scale = 0);

        string DefaultCase(string s);
    }
}
