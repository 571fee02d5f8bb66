namespace Hangfire.Batches.States
{
    public enum CreatedJobAction
    {
        /// <summary>
        /// Created jobs and nested batches are only recorded, to be applied later.
        /// </summary>
        None,

        /// <summary>
        /// Created jobs and nested batches get their initial states.
        /// </summary>
        Start,

        /// <summary>
        /// Created jobs and nested batches are deleted.
        /// </summary>
        Expire
    }
}
