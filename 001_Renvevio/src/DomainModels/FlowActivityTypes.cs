namespace Renvevio.DomainModels
{
    /// <summary>
    /// Activity kinds compared with the int activity type of tasks and activities. Stored
    /// activities use only the WorkflowActivityType codes 1, 2, 3, 4 and 9, so these take codes
    /// from the unused 5 to 8 and match no stored activity.
    /// </summary>
    public static class FlowActivityTypes
    {
        public const int Decision = 5;
        public const int Return = 6;
        public const int Join = 7;
    }
}
