namespace Renvevio.DomainModels
{
    /// <summary>
    /// Whether a link opens a target or a data list.
    /// </summary>
    public enum HyperLinkType
    {
        HyperLink,
        DataList,
        // Appended from the callers, inferred
        BookMarkLink
    }
}
