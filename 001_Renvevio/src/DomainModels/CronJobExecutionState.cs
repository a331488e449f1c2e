namespace Renvevio.DomainModels
{
    /// <summary>
    /// Values of CronJobEntity.ExecutionState; a negative value means the job is running.
    /// </summary>
    public static class CronJobExecutionState
    {
        public const int Executing = -1;
        public const int Completed = 0;
        public const int Stopped = 1;
    }
}
