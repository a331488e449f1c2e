namespace Renvevio.DomainModels
{
    /// <summary>
    /// Codes of the int DbOption of fields (db_option). The reserved-column seed data stores 0.
    /// </summary>
    public enum SheetDbOption
    {
        Default = 0,
        // inferred: no stored data shows its value
        NotNull = 1
    }
}
