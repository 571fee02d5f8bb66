/*
 * Reuses the awaiting-batches page with its own title, set key and column header. It shows the
 * antecedent as a job link only for a BatchAwaitingJobState, and as null otherwise.
 */
namespace Hangfire.Batches.Dashboard
{
    using Hangfire.Batches.States;
    using Hangfire.Dashboard;

    /// <summary>
    /// Lists the batches waiting for an antecedent background job.
    /// </summary>
    internal class AwaitingJobBatchesPage : AwaitingBatchesPage
    {
        public AwaitingJobBatchesPage()
            : base("Awaiting Job Batches", "batches:awaiting-job", "Antecedent Job")
        {
        }

        protected override NonEscapedString Antecedent(IBatchState state)
        {
            return state is BatchAwaitingJobState awaitingState ? Html.JobIdLink(awaitingState.AntecedentId) : null;
        }
    }
}
