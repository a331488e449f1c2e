namespace Renvevio.DomainModels
{
    /// <summary>
    /// How an expression result is applied; positional values.
    /// </summary>
    public enum ExpressionOperator
    {
        Assignment,
        Match,
        Formula,
        Append,
        Merge,
        // Appended from the callers, inferred
        None
    }
}
