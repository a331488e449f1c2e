namespace Renvevio.DomainModels
{
    /// <summary>
    /// Codes of the int Type of a template connect, set from its source sheet and fill field.
    /// </summary>
    public enum ConnectTypes
    {
        // inferred: no stored data shows the codes; numbered as the cases in SetConnectType
        HorizontalClosed = 1,
        Horizontal = 2,
        VerticalNotRelated = 3
    }
}
