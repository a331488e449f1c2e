namespace Renvevio.DomainModels
{
    /// <summary>
    /// Codes of the int ExtType of a data sheet.
    /// </summary>
    public enum SheetExtType
    {
        // inferred: no stored data shows the code; a plain sheet takes the first one
        Normal = 0,
        // Appended from the callers (the sheet validator's cell-range rules: headers along the top,
        // headers on the left, the detail area), inferred
        ColumnTop = 1,
        RowLeft = 2,
        Detail = 3
    }
}
