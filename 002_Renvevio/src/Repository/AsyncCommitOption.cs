namespace Renvevio.DomainModels
{
    /// <summary>
    /// How a pending workflow change is submitted.
    /// </summary>
    public enum AsyncCommitOption
    {
        /// <summary>Save the change and keep the workflow open.</summary>
        Commit = 0,

        /// <summary>Save the change and close the workflow.</summary>
        Complete = 1,
    }
}
