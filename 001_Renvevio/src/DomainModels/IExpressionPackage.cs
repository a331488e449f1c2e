/*
 * Holds the pieces of a query as untyped objects, plus an IsNull check.
 */
namespace Renvevio.DomainModels
{
    public interface IExpressionPackage
    {
        object Query { get; set; }

        object From { get; set; }

        object Where { get; set; }

        object Having { get; set; }

        object Condition { get; set; }

        object Expression { get; set; }

        bool IsNull();
    }
}
