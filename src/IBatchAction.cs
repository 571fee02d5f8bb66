namespace Hangfire
{
    /// <summary>
    /// The argument of a create or attach action: a background job client for the batch's jobs
    /// and a batch client for its nested batches.
    /// </summary>
    public interface IBatchAction : IBackgroundJobClient, IBatchJobClient
    {
    }
}
