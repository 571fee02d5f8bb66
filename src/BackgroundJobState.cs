using Hangfire.States;

namespace Hangfire
{
    /// <summary>
    /// Names of the job states that the dashboard's batch commands expect a job to be in.
    /// </summary>
    public static class BackgroundJobState
    {
        public static readonly string ExpectedFinishedState = SucceededState.StateName;
        public static readonly string ExpectedDeletedState = DeletedState.StateName;
    }
}
