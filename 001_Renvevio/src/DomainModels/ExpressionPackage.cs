/*
 * Bundles the untyped pieces of a query expression, from Query through Expression, into one
 * object.
 */
namespace Renvevio.DomainModels
{
    public sealed class ExpressionPackage : IExpressionPackage
    {
        public object Query { get; set; }

        public object From { get; set; }

        public object Where { get; set; }

        public object Having { get; set; }

        public object Condition { get; set; }

        public object Expression { get; set; }

        public bool IsNull()
        {
            // True only when all six slots are null; any single set slot makes it false.
            return Query == null && Where == null && Having == null && Condition == null && Expression == null && From == null;
        }
    }
}
