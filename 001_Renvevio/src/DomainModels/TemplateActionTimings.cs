namespace Renvevio.DomainModels
{
    /// <summary>
    /// ApplyTiming of template actions. The reserved query action gets 5 (AfterCreated | AfterSaving),
    /// the value the other template-creation path stores for it.
    /// </summary>
    public enum TemplateActionTimings
    {
        AfterQuery = (int)(ApplyTiming.AfterCreated | ApplyTiming.AfterSaving)
    }
}
