/*
 * Single-name row shape that HasTableAsync queries to test whether a table exists.
 */
namespace Renvevio.DomainModels
{
    internal class InfoSchemaUserTable
    {
        public string Name { get; set; }
    }
}
