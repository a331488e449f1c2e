/*
 * Single-name row shape that HasViewAsync queries to test whether a view exists.
 */
namespace Renvevio.DomainModels
{
    internal class InfoSchemaUserView
    {
        public string Name { get; set; }
    }
}
