namespace Renvevio.DomainModels
{
    /// <summary>
    /// Codes of the int ExtType of a data sheet.
    /// </summary>
    public enum SheetExtType
    {
        // inferred: no stored data shows the code; a plain sheet takes the first one
        Normal = 0
    }
}
