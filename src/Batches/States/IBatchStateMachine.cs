namespace Hangfire.Batches.States
{
    public interface IBatchStateMachine
    {
        /// <summary>
        /// Returns the state that was applied.
        /// </summary>
        IBatchState ApplyState(ApplyBatchStateContext context);
    }
}
