namespace Renvevio.DomainModels
{
    /// <summary>
    /// Position of template actions. The reserved query action sits in the list view, stored as 1
    /// by the other template-creation path.
    /// </summary>
    public enum TemplateActionPositions
    {
        EmbedList = 1
    }
}
