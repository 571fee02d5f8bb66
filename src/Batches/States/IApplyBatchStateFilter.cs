/*
 * Filter called with the apply context after a batch state is applied.
 */
namespace Hangfire.Batches.States
{
    public interface IApplyBatchStateFilter
    {
        void OnStateApplied(ApplyBatchStateContext context);
    }
}
