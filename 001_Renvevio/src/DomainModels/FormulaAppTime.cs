namespace Renvevio.DomainModels
{
    /// <summary>
    /// Lower bound of the ApplyTime of the query formulas a template lists.
    /// </summary>
    public enum FormulaAppTime
    {
        // inferred: no stored data shows the value; first member, so only negative times fall below it
        TableUpdated = 0
    }
}
