namespace Hangfire.Batches.States
{
    public interface IBatchStateChanger
    {
        /// <summary>
        /// Returns the batch's resulting state, or null when the batch does not exist or is about
        /// to expire.
        /// </summary>
        IBatchState ChangeState(BatchStateChangeContext context);

        bool Attach(BatchAttachContext context);
    }
}
