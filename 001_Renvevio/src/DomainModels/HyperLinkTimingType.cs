namespace Renvevio.DomainModels
{
    /// <summary>
    /// Codes of the int TimingType of a template hyperlink.
    /// </summary>
    public enum HyperLinkTimingType
    {
        // inferred: no stored data shows the code; the only kind used, so it takes the first one
        ParagraphEnd = 0
    }
}
