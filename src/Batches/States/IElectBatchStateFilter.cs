/*
 * Filter that may replace a batch's candidate state during election.
 */
namespace Hangfire.Batches.States
{
    public interface IElectBatchStateFilter
    {
        void OnStateElection(ElectBatchStateContext context);
    }
}
